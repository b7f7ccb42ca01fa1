namespace NorvoRio.Remote.Core.Api;

/// <summary>Reports a newly established session to the product.</summary>
public sealed record SessionStartedReport(string SessionId, string Transport);
