namespace NorvoRio.Remote.Core.Api;

/// <summary>Reports a session that ended, with the bytes sent and received.</summary>
public sealed record SessionEndedReport(string SessionId, string Reason, long BytesSent, long BytesReceived);
