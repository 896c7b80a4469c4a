namespace DalriRix.Agent.Tests;

public sealed class AgentWorkerTests
{
    [Fact]
    public void DiffGivesAddedUpdatedAndDeletedAndCountsReplacedQsos()
    {
        var baseline = new Dictionary<int, (string, string)>
        {
            [1] = ("fp-1", "JA1AAA|20240501|1200|7.041|CW"),
            [2] = ("fp-2", "JA1BBB|20240501|1200|7.041|CW"),
            [3] = ("fp-3", "JA1CCC|20240501|1200|7.041|CW"),
            [4] = ("fp-4", "JA1DDD|20240501|1200|7.041|CW"),
        };
        var records = new[]
        {
            LocalStateStoreTests.Record(1, "JA1AAA") with { Fingerprint = "fp-1" },
            LocalStateStoreTests.Record(2, "JA1BBB", remarks: "edited"),
            LocalStateStoreTests.Record(3, "JA9ZZZ"),
            LocalStateStoreTests.Record(5, "JA1EEE"),
        };

        var changes = AgentWorker.DiffWithBaseline(records, baseline, out var replaced, out var missing);

        Assert.Equal(
            new[] { "updated:2", "updated:3", "added:5", "deleted:4" },
            changes.Select(change => $"{change.ChangeType}:{change.Record.RecordNo}"));
        // Record 2 only had its remarks edited; record 3 now holds another QSO.
        Assert.Equal(1, replaced);
        Assert.Equal(1, missing);
        Assert.True(changes.Single(change => change.ChangeType == "deleted").Record.Deleted);
    }

    [Theory]
    [InlineData(3, 0, 1, false)]
    [InlineData(3, 1, 1, true)]
    [InlineData(1, 0, 1, false)]
    [InlineData(0, 0, 0, false)]
    public void MassChangeIsMoreThanHalfOfTheKnownRecordsReplacedOrGone(int baseline, int replaced, int missing, bool expected) =>
        Assert.Equal(expected, AgentWorker.IsMassChange(baseline, replaced, missing));
}
