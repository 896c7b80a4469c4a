namespace DalriRix.Agent;

/// <summary>
/// Captures the identity of a .hqsl file at a point in time. We use
/// (FileSize, LastWriteUtcTicks) instead of a content hash because:
///   - DM rewrites the entire file on Save As (mtime updates)
///   - this avoids reading 5-50 MB of file content on every check
/// </summary>
internal sealed record HqslFileState(long Size, long LastWriteUtcTicks);
