/*
 * Empty control message record; every instance is equal, so only its type matters.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record SendCtrlAltDel() : ControlMessage;
