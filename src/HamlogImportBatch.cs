namespace DalriRix.Agent;

internal sealed record HamlogRecordChange(
    string ChangeType,
    HamlogRecord Record);

internal sealed record HamlogImportBatch(
    string AgentId,
    string LocalDatabaseKey,
    HamlogDatabaseProbe DatabaseProbe,
    string SourcePath,
    DateTimeOffset ScannedAtUtc,
    IReadOnlyList<HamlogRecordChange> Changes)
{
    // fieldByteLengths is optional on purpose: its only consumer is the vault-side
    // header/field mismatch warning (see HamlogDatabaseProbe.From and the issue #89 follow-up),
    // every existing caller/test that doesn't exercise a schema change can leave it out.
    public static HamlogImportBatch From(
        HamlogSnapshot snapshot,
        string agentId,
        IReadOnlyList<HamlogRecord> allRecords,
        IReadOnlyList<HamlogRecordChange> changes,
        IReadOnlyDictionary<string, int>? fieldByteLengths = null) =>
        new(
            AgentId: agentId,
            LocalDatabaseKey: snapshot.LocalDatabaseKey,
            DatabaseProbe: HamlogDatabaseProbe.From(snapshot, allRecords, fieldByteLengths),
            SourcePath: snapshot.SourcePath,
            ScannedAtUtc: snapshot.CreatedAtUtc,
            Changes: changes);
}

internal sealed record HamlogDatabaseProbe(
    string HdbFileSha256,
    string LayoutHash,
    uint RecordCount,
    string FirstRecordFingerprint,
    string LastRecordFingerprint,
    IReadOnlyList<string> SampleRecordFingerprints,
    // Logical field name → ".hdb" on-disk byte length, as HdbReader.ReadFieldByteLengths sums it
    // from the file's field descriptors (issue #89 follow-up). NOT part of Fingerprint/LayoutHash
    // on purpose — both hardcode per-version column lists, so adding a field here doesn't require
    // editing either hardcoded list.
    IReadOnlyDictionary<string, int> FieldByteLengths)
{
    public static HamlogDatabaseProbe From(
        HamlogSnapshot snapshot,
        IEnumerable<HamlogRecord> records,
        IReadOnlyDictionary<string, int>? fieldByteLengths = null)
    {
        // Sorted by RecordNo so first, last and sample fingerprints do not depend on the order the
        // caller passed records in.
        var orderedRecords = records
            .OrderBy(record => record.RecordNo)
            .ToArray();
        var samples = PickSamples(orderedRecords);

        return new HamlogDatabaseProbe(
            HdbFileSha256: snapshot.HdbFileSha256,
            LayoutHash: snapshot.LayoutHash,
            RecordCount: snapshot.HeaderRecordCount,
            FirstRecordFingerprint: orderedRecords.FirstOrDefault()?.Fingerprint ?? "",
            LastRecordFingerprint: orderedRecords.LastOrDefault()?.Fingerprint ?? "",
            SampleRecordFingerprints: samples.Select(record => record.Fingerprint).ToArray(),
            FieldByteLengths: fieldByteLengths ?? new Dictionary<string, int>());
    }

    private static IEnumerable<HamlogRecord> PickSamples(IReadOnlyList<HamlogRecord> records)
    {
        if (records.Count == 0) yield break;

        // SortedSet removes repeated indexes and keeps them ascending. Count 1 gives {0}, 3 gives
        // {0,1,2}, and 11 gives {0,2,5,8,10}.
        var indexes = new SortedSet<int> { 0, records.Count - 1 };
        if (records.Count > 2) indexes.Add(records.Count / 2);
        if (records.Count > 10)
        {
            indexes.Add(records.Count / 4);
            indexes.Add(records.Count * 3 / 4);
        }

        foreach (var index in indexes)
        {
            yield return records[index];
        }
    }
}

/// <summary>The HamlogRecordChange.ChangeType values.</summary>
internal static class HamlogChangeTypes
{
    public const string Added = "added";
    public const string Updated = "updated";
    public const string Deleted = "deleted";
}
