/*
 * Immutable records carrying member details, add-member input and its returned temporary password,
 * role changes and permission grants.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record MemberSummary(
    Guid UserId,
    string Email,
    string DisplayName,
    string Role,
    bool MfaEnabled);

public sealed record AddMemberRequest(string Email, string DisplayName, string Role);

public sealed record AddMemberResponse(Guid UserId, string TemporaryPassword);

public sealed record SetRoleRequest(string Role);

/// <summary>
/// UserId is nullable, so a grant can be built without naming any user.
/// </summary>
public sealed record GrantAccessRequest(Guid? UserId, string[] Permissions);
