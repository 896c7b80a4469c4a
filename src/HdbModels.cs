/*
 * Immutable records for reading a record file: a header with record count, header and record
 * lengths and a field list, plus one decoded log entry.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;

namespace DalriRix.Agent;

internal sealed record HdbHeader(
    uint RecordCount,
    ushort HeaderLength,
    ushort RecordLength,
    IReadOnlyList<HdbField> Fields);

/// <summary>
/// Offset and Length give where this named field sits within each record.
/// </summary>
internal sealed record HdbField(
    string Name,
    int Length,
    int Offset);

/// <summary>
/// One log entry, holding its record number and Deleted flag alongside the field values.
/// </summary>
internal sealed record HamlogRecord(
    int RecordNo,
    bool Deleted,
    string Fingerprint,
    string StableKey,
    string Call,
    string QsoDate,
    string TimeOn,
    bool TimeIsUtc,
    string Code,
    string Grid,
    string Qsl,
    int Flag,
    string RstReceived,
    string RstSent,
    string Frequency,
    string Mode,
    string Name,
    string Qth,
    string Remarks1,
    string Remarks2);
