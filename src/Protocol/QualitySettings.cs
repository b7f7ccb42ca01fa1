/*
 * Control message pairing a quality mode string with an integer MaxFps cap.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record QualitySettings(string Mode, int MaxFps) : ControlMessage;
