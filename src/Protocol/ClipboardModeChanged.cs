/*
 * Immutable control message whose only payload is a free-form clipboard mode string.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record ClipboardModeChanged(string Mode) : ControlMessage;
