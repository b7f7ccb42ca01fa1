namespace NorvoRio.Remote.Core.Protocol;

/// <summary>
/// Viewer picks which host monitor to stream.
/// </summary>
public sealed record SelectMonitor(int Index) : ControlMessage;
