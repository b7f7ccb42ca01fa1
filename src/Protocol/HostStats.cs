namespace NorvoRio.Remote.Core.Protocol;

/// <summary>
/// Host-side statistics: times are in milliseconds and bitrate is in kilobits per second.
/// </summary>
public sealed record HostStats(
    int BitrateKbps, double Fps, double RttMs, int Width, int Height,
    double EncodeMs, int InFlight,
    // Older peers omit these; they default to zero.
    double QueueMs = 0, double BaseRttMs = 0)
    : ControlMessage;
