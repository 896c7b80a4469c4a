/*
 * Immutable record holding one candidate contact's source, status, identifying fields such as
 * call, date, band and mode, plus a string-keyed field dictionary.
 */
using System.Collections.Generic;

namespace DalriRix.Agent;

/// <summary>
/// Record equality compares members by value, but Fields is compared by dictionary reference, not
/// by its contents.
/// </summary>
internal sealed record AdifCandidateResolution(
    string Source,
    string Status,
    string? IdempotencyKey,
    string Call,
    string QsoDate,
    string? TimeOn,
    string? Band,
    string? Frequency,
    string? Mode,
    string? Submode,
    string? StationCallsign,
    IReadOnlyDictionary<string, string> Fields
);
