/*
 * Control message reporting viewer DecodeMs, RenderFps and an integer DroppedFrames count.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record ViewerStats(double DecodeMs, double RenderFps, int DroppedFrames) : ControlMessage;
