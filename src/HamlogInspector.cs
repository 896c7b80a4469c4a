/*
 * Immutable records describe a snapshot of a source file with its hashes and header record count,
 * a subset of those identity fields, and a write outcome made of a status code and a message.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace DalriRix.Agent;

/// <summary>
/// As a record, two snapshots are equal only when every field matches, including CreatedAtUtc.
/// </summary>
internal sealed record HamlogSnapshot(
    string SourcePath,
    string SnapshotPath,
    string LocalDatabaseKey,
    string HdbFileSha256,
    string LayoutHash,
    uint HeaderRecordCount,
    long SourceLength,
    DateTime SourceLastWriteUtc,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Holds HamlogSnapshot's four identity fields without paths, sizes or times.
/// </summary>
internal sealed record SnapshotInfo(
    string LocalDatabaseKey,
    string HdbFileSha256,
    string LayoutHash,
    uint HeaderRecordCount);

/// <summary>
/// Each factory sets a fixed lowercase Status and passes the message through unchanged, but the
/// primary constructor still accepts any status string.
/// </summary>
internal sealed record HamlogWriteResult(string Status, string Message)
{
    public static HamlogWriteResult MessageSent(string message) => new("message_sent", message);
    public static HamlogWriteResult Unknown(string message) => new("unknown", message);
    public static HamlogWriteResult Failed(string message) => new("failed", message);
    public static HamlogWriteResult Succeeded(string message) => new("succeeded", message);
    public static HamlogWriteResult Deferred(string message) => new("deferred", message);
    public static HamlogWriteResult Stale(string message) => new("stale", message);
    public static HamlogWriteResult Stopped(string message) => new("stopped", message);
    public static HamlogWriteResult Unsupported(string message) => new("unsupported", message);
}
