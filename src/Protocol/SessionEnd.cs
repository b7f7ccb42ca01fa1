/*
 * Control message whose only payload is a free-form Reason string.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record SessionEnd(string Reason) : ControlMessage;
