/*
 * Immutable records carry imported log data: a batch ties parsed records to an agent, a source
 * path and an import time, and each record keeps its source offset and length, raw text, hash, key
 * and extracted fields.
 */
using System.Security.Cryptography;

namespace DalriRix.Agent;

internal sealed record WsjtLogImportBatch(
    string AgentId,
    string SourceKind,
    string SourcePath,
    string FileIdentity,
    DateTimeOffset ImportedAtUtc,
    IReadOnlyList<WsjtLogRecord> Records);

internal sealed record AdifImportSummary(int Count, string SingleCallsign)
{
    /// <summary>
    /// One shared zero-count instance; record value equality makes it equal to any other summary
    /// built as new(0, "").
    /// </summary>
    public static AdifImportSummary Empty { get; } = new(0, "");
}

internal sealed record WsjtLogRecord(
    long SourceOffset,
    int SourceLength,
    string RawAdif,
    string RecordHash,
    string IdempotencyKey,
    string Call,
    string QsoDate,
    string TimeOn,
    string Band,
    string Frequency,
    string Mode,
    string Submode,
    string StationCallsign,
    IReadOnlyDictionary<string, string> Fields);

internal sealed record WsjtUdpCandidateBatch(
    string AgentId,
    string Status,
    DateTimeOffset ReceivedAtUtc,
    IReadOnlyList<WsjtUdpCandidate> Candidates);
