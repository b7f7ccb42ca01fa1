/*
 * Control message whose only payload is the boolean Reconnect flag.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record RemoteRestart(bool Reconnect) : ControlMessage;
