/*
 * Immutable records for an image job and a failure report tied to its lease token.
 */
namespace DalriRix.Agent;

/// <summary>
/// The message fields are optional and default to null names and hashes with a zero byte limit.
/// </summary>
internal sealed record HqslImageJob(string JobId, string LeaseToken, string Direction, string FileName, string ContentSha256, long SizeBytes, long MaxBytes, string? MessageFileName = null, string? MessageSha256 = null, long MessageMaxBytes = 0);
internal sealed record HqslImageJobFailure(string LeaseToken, string Status, string Message);
