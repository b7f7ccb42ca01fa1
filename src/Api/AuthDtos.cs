/*
 * Immutable records carrying authentication data: MFA verification and setup, token refresh,
 * password changes, user details with per-organization roles, and device registration that echoes
 * a challenge nonce with a signature.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record MfaVerifyRequest(string MfaToken, string Code);

public sealed record MfaSetupResponse(string Secret, string OtpAuthUri);

public sealed record RefreshRequest(string RefreshToken);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record OrgRole(Guid OrgId, string OrgName, string Role);

/// <summary>
/// PlatformAdmin is false unless a caller passes it explicitly.
/// </summary>
public sealed record UserInfo(Guid Id, string Email, string DisplayName, OrgRole[] Orgs, bool PlatformAdmin = false);

public sealed record DeviceChallenge(string Nonce);

/// <summary>
/// Record equality compares CertDer and Signature by array reference, not by content.
/// </summary>
public sealed record DeviceRegisterRequest(byte[] CertDer, string Name, string Os, string AppVersion,
                                           string Nonce, byte[] Signature);

public sealed record DeviceRegisterResponse(string DeviceId, string ServerTicketKeyPem);
