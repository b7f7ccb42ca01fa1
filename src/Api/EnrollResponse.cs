/*
 * Immutable record whose only value is an organization name string, with value-based equality.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record EnrollResponse(string OrgName);
