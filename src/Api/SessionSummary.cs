/*
 * Immutable record of one session's device, user, mode, transport and times, where the start, end,
 * duration, end reason and both IP addresses may be null.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record SessionSummary(
    Guid Id,
    string DeviceId,
    string DeviceName,
    string UserName,
    string Mode,
    string Transport,
    DateTime RequestedAt,
    DateTime? StartedAt,
    DateTime? EndedAt,
    int? DurationSeconds,
    string? EndReason,
    string? ViewerIp,
    string? HostIp);
