/*
 * Checks LocalStateStore against a database file in a per-instance temp folder that Dispose
 * removes. HAMLOG change sets build up a baseline, which can be cleared with a count of the rows
 * removed. Saved HQSL observations can be read back by a second store opened on the same file, and
 * saving them queues a single outbox batch.
 */
namespace DalriRix.Agent.Tests;

public sealed class LocalStateStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalririx-state-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// The fingerprint string embeds the record number, call and remarks, so records that differ
    /// only in remarks get different fingerprints.
    /// </summary>
    internal static HamlogRecord Record(int recordNo, string call, string remarks = "") =>
        new(recordNo, false, $"fp-{recordNo}-{call}-{remarks}", $"{call}|20240501|1200|7.041|CW", call, "20240501", "1200", true,
            "", "", "", 0, "599", "599", "7.041", "CW", "", "", remarks, "");

    [Fact]
    public async Task ClearingTheBaselineCountsTheRowsItRemoved()
    {
        var store = new LocalStateStore(Path.Combine(_folder, "state.db"));
        await store.ApplyHamlogChangesAsync(
            new[] { Record(1, "JA1AAA"), Record(2, "JA1BBB"), Record(3, "JA1CCC") }
                .Select(record => new HamlogRecordChange(HamlogChangeTypes.Added, record)).ToList(),
            CancellationToken.None);
        // Deleting record 2 drops it from the baseline, leaving keys 1 and 3.
        await store.ApplyHamlogChangesAsync(new[] { new HamlogRecordChange(HamlogChangeTypes.Deleted, Record(2, "JA1BBB")) }, CancellationToken.None);

        var baseline = await store.GetHamlogBaselineAsync(CancellationToken.None);
        Assert.Equal(new[] { 1, 3 }, baseline.Keys.OrderBy(key => key));
        // The clear returns the number of rows it removed, which is 2 here and not the 3 that were
        // ever added.
        Assert.Equal(2, await store.ClearHamlogBaselineAsync(CancellationToken.None));
        Assert.Empty(await store.GetHamlogBaselineAsync(CancellationToken.None));
    }

    [Fact]
    public async Task HqslObservationsRoundTripAndQueueOneFolderBatch()
    {
        var store = new LocalStateStore(Path.Combine(_folder, "state.db"));
        var observation = new HqslFileObservation("send", "hqsl-image", "a.jpg", "pathhash", "sha", 10, DateTimeOffset.UtcNow);
        // Two files with the same name and size, under different folders and each with its own
        // second value, must be kept apart.
        await store.SaveHqslObservationsAsync("agent-1", new[]
        {
            new HqslObservedFile("送信", 111, observation),
            new HqslObservedFile("受信", 222, observation with { Direction = "receive" }),
        }, CancellationToken.None);

        // A fresh store on the same file sees what was saved.
        var states = await new LocalStateStore(Path.Combine(_folder, "state.db")).GetHqslFileStatesAsync(CancellationToken.None);
        // States are keyed by folder and file name and carry the observation's size and the value
        // given with each file.
        Assert.Equal(new HqslFileState(10, 111), states[("送信", "a.jpg")]);
        Assert.Equal(new HqslFileState(10, 222), states[("受信", "a.jpg")]);
        var outbox = await store.GetOutboxItemsAsync(10, CancellationToken.None);
        // Both observations go into one outbox item of the scanner's kind, tagged with the agent
        // id.
        var item = Assert.Single(outbox);
        Assert.Equal(HqslFolderScanner.OutboxKind, item.Kind);
        Assert.Contains("\"agentId\":\"agent-1\"", item.PayloadJson);
    }
}
