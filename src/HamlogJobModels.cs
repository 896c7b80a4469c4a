/*
 * Immutable records that group write, modify, lookup and image jobs into batches, and carry a
 * write job's outcome together with its phase.
 */
namespace DalriRix.Agent;

internal sealed record HamlogWriteJobBatch(IReadOnlyList<HamlogWriteJob> Jobs);

internal sealed record HamlogWriteJob(
    string JobId,
    string LeaseToken,
    bool ConfirmSave,
    IReadOnlyList<string> Lines);

/// <summary>
/// The result names its job by the lease token, not by the job id.
/// </summary>
internal sealed record HamlogWriteJobResult(
    string LeaseToken,
    string Status,
    string Message);

internal sealed record HamlogModifyJobBatch(IReadOnlyList<HamlogModifyJob> Jobs);

internal sealed record HamlogModifyJob(
    string JobId,
    string QsoId,
    string LeaseToken,
    int RecordNumber,
    IReadOnlyList<string> Before,
    IReadOnlyList<string> After);

/// <summary>
/// Holds the full write job alongside its phase and result text.
/// </summary>
internal sealed record HamlogWriteJobRun(
    string JobId,
    string Phase,
    HamlogWriteJob Job,
    string ResultStatus,
    string ResultMessage);

internal sealed record HamlogUserlistLookupJobBatch(IReadOnlyList<HamlogUserlistLookupJob> Jobs);

internal sealed record HqslImageJobBatch(IReadOnlyList<HqslImageJob> Jobs);
