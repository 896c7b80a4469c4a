namespace DalriRix.Agent;

/// <summary>
/// Captures the identity of a file in an hQSL folder at a point in time. We use
/// (FileSize, LastWriteUtcTicks) instead of a content hash because:
///   - a rewritten file gets a new write time
///   - this avoids reading every file's content on every check
/// </summary>
internal sealed record HqslFileState(long Size, long LastWriteUtcTicks);
