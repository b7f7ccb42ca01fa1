/*
 * Immutable request and response records for account login and registration; a pending signup is
 * confirmed by sending its signup token with a code, or resent using the token alone.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record LoginRequest(string Email, string Password);
public sealed record RegisterRequest(string Email, string DisplayName, string Organization, string Password);
public sealed record LoginResponse(
    string Status,
    string? AccessToken = null,
    string? RefreshToken = null,
    string? MfaToken = null,
    UserInfo? User = null,
    string? Error = null,
    string? SignupToken = null);
public sealed record RegisterVerifyRequest(string SignupToken, string Code);
public sealed record RegisterResendRequest(string SignupToken);
