/*
 * Records for batches of LotW upload jobs holding ADIF text, and for per-job results with a
 * nullable exit code.
 */
namespace DalriRix.Agent;

internal sealed record LotwUploadJobBatch(IReadOnlyList<LotwUploadJob> Jobs);

internal sealed record LotwUploadJob(
    string JobId,
    string LeaseToken,
    string StationLocation,
    string Adif,
    int RecordCount);

internal sealed record LotwUploadJobResult(
    string LeaseToken,
    string Status,
    string Message,
    int? ExitCode);
