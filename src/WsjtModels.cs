/*
 * Record types for WSJT-sourced QSO data: a candidate parsed from a UDP message, and the saved
 * read position of a log source.
 */
using System.Security.Cryptography;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace DalriRix.Agent;

/// <summary>
/// Keeps the raw ADIF text, the parsed core fields, and the full field map side by side.
/// </summary>
internal sealed record WsjtUdpCandidate(
    string MessageId,
    string SourceEndpoint,
    DateTimeOffset ReceivedAtUtc,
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

/// <summary>
/// LastSize, LastWriteUtc and LastOffset describe the file named by FileIdentity as of the last
/// read.
/// </summary>
internal sealed record WsjtLogState(
    string SourceKind,
    string SourcePath,
    string FileIdentity,
    long LastSize,
    DateTime LastWriteUtc,
    long LastOffset,
    string LastCompleteRecordHash,
    int ImportedRecordCount);
