namespace NorvoRio.Remote.Core.Api;

/// <summary>Typed session failure.</summary>
public sealed record SessionFailed(string SessionId, string Reason);
