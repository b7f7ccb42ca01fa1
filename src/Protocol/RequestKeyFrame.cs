/*
 * Parameterless control message; the type alone carries the request, with no data.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record RequestKeyFrame() : ControlMessage;
