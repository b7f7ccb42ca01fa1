/*
 * Control message with a permissions array and reason; record equality compares the array by
 * reference.
 */
namespace NorvoRio.Remote.Core.Protocol;

public sealed record PermissionsChanged(string[] Permissions, string Reason) : ControlMessage;
