/*
 * Immutable record of a device's identity, OS, online state, nullable last-seen time, unattended
 * flag, organization and permissions.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record DeviceSummary(
    string Id,
    string Name,
    string Os,
    bool Online,
    DateTime? LastSeen,
    bool UnattendedEnabled,
    string OrgName,
    string[] Permissions);
