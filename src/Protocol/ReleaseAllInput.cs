/*
 * Parameterless control message; any two instances compare equal under record equality.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record ReleaseAllInput() : ControlMessage;
