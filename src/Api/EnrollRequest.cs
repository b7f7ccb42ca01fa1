/*
 * Immutable record whose only value is a single code string, compared by value like any record.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record EnrollRequest(string Code);
