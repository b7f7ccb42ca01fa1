namespace NorvoRio.Remote.Core.Protocol;

/// <summary>Host → viewer control-plane notice.</summary>
public sealed record HostNotice(string Code, string Text) : ControlMessage;
