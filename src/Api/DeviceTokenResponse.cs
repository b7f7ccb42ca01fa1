/*
 * Immutable record carrying a token, its numeric expiry, the unattended and revoked flags, and the
 * organization name.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record DeviceTokenResponse(
    string Token,
    long ExpiresAt,
    bool UnattendedEnabled,
    string OrgName,
    bool Revoked);
