namespace DalriRix.Agent;

/// <summary>
/// One observed file inside an HQSL folder.
/// </summary>
internal sealed record HqslFileObservation(
    string Direction,
    string FileKind,
    string SourceFilename,
    string SourcePathHash,
    string ContentSha256,
    long SizeBytes,
    DateTimeOffset FileMtimeUtc);

/// <summary>
/// Metadata and hashes only, no file contents; source paths appear only hashed.
/// </summary>
internal sealed record HqslFolderBatch(
    string AgentId,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<HqslFileObservation> Files);
