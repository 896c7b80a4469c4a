/*
 * Tests AgentWorker's record diff and mass-change rule as static calls, then runs whole worker
 * cycles. Each cycle uses a generated Hamlog.hdb, a LocalStateStore in a temporary folder and an
 * HttpMessageHandler that records every request. The cycle tests check which batches reach
 * /api/agent/hamlog/import, and that the baseline moves only after the server accepts a batch.
 * They also check that a mostly replaced file waits for a one-shot approval, and that a missing
 * file still lets the WSJT-X log import and the lookup jobs run.
 */
namespace DalriRix.Agent.Tests;

public sealed class AgentWorkerTests
{
    [Fact]
    public void DiffGivesAddedUpdatedAndDeletedAndCountsReplacedQsos()
    {
        // The baseline maps a record number to its fingerprint and a QSO identity string.
        var baseline = new Dictionary<int, (string, string)>
        {
            [1] = ("fp-1", "JA1AAA|20240501|1200|7.041|CW"),
            [2] = ("fp-2", "JA1BBB|20240501|1200|7.041|CW"),
            [3] = ("fp-3", "JA1CCC|20240501|1200|7.041|CW"),
            [4] = ("fp-4", "JA1DDD|20240501|1200|7.041|CW"),
        };
        // Record 1 keeps its fingerprint; record 2 keeps its call but changes its remarks; record
        // 3 holds another call; record 5 is new; record 4 is gone.
        var records = new[]
        {
            LocalStateStoreTests.Record(1, "JA1AAA") with { Fingerprint = "fp-1" },
            LocalStateStoreTests.Record(2, "JA1BBB", remarks: "edited"),
            LocalStateStoreTests.Record(3, "JA9ZZZ"),
            LocalStateStoreTests.Record(5, "JA1EEE"),
        };

        var changes = AgentWorker.DiffWithBaseline(records, baseline, out var replaced, out var missing);

        // Record 1 gives no change; updates and additions come in record order, and the deletion
        // comes last.
        Assert.Equal(
            new[] { "updated:2", "updated:3", "added:5", "deleted:4" },
            changes.Select(change => $"{change.ChangeType}:{change.Record.RecordNo}"));
        // Record 2 only had its remarks edited; record 3 now holds another QSO.
        Assert.Equal(1, replaced);
        // Only record 4 is absent from the input.
        Assert.Equal(1, missing);
        // The deleted entry still carries a record, flagged Deleted, for number 4.
        Assert.True(changes.Single(change => change.ChangeType == "deleted").Record.Deleted);
    }

    /// <summary>
    /// Traced rows: a baseline of 3 with one replaced and one missing is flagged; one missing of 3
    /// is not; a one-record baseline losing its record is not; an empty baseline is not.
    /// </summary>
    [Theory]
    [InlineData(3, 0, 1, false)]
    [InlineData(3, 1, 1, true)]
    [InlineData(1, 0, 1, false)]
    [InlineData(0, 0, 0, false)]
    public void MassChangeIsMoreThanHalfOfTheKnownRecordsReplacedOrGone(int baseline, int replaced, int missing, bool expected) =>
        Assert.Equal(expected, AgentWorker.IsMassChange(baseline, replaced, missing));
}

/// <summary>Whole worker cycles against a generated Hamlog.hdb and a fake server.</summary>
public sealed class AgentWorkerCycleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalririx-worker-" + Guid.NewGuid().ToString("N"));
    private readonly AgentConfig _config;
    private readonly FakeServer _server = new();
    private readonly LocalStateStore _store;
    private readonly AgentWorker _worker;
    private readonly List<AgentStatus> _statuses = new();
    /// <summary>
    /// Counts calls of the saveConfig callback; the approval test expects exactly one.
    /// </summary>
    private int _saves;

    public AgentWorkerCycleTests()
    {
        Directory.CreateDirectory(_folder);
        _config = AgentConfig.LoadOrCreate(Path.Combine(_folder, "config.json"));
        _config.ServerBaseUrl = "http://127.0.0.1:5080";
        _config.AgentId = "agent-1";
        _config.PrimaryBinding.SigningKeyName = "no-such-key-" + Guid.NewGuid().ToString("N");
        _config.HamlogHdbPath = Path.Combine(_folder, "Hamlog.hdb");
        // With one second of stability and WriteHdb backdating the file by a minute, the snapshot
        // proceeds at once.
        _config.StableFileSeconds = 1;
        var binding = _config.PrimaryBinding;
        var logger = new AgentLogger(_config);
        _store = new LocalStateStore(Path.Combine(_folder, "state.db"));
        var copyData = new HamlogCopyDataClient(new FakeHamlog { Running = false });
        _worker = new AgentWorker(
            _config,
            new HamlogSnapshotService(_config, binding, Path.Combine(_folder, "snapshots")),
            new HdbReader(),
            _store,
            new ServerClient(_config, new WindowsCredentialStore(), binding, _server),
            new WsjtLogImporter(_config, _store, logger, binding),
            logger,
            copyData,
            binding,
            new SemaphoreSlim(1, 1),
            new HamlogAutoStarter(_config, () => false, new NativeHamlogProcessLauncher(), logger, _ => Task.FromResult(false)),
            saveConfig: () => _saves++,
            folderScanner: new HqslFolderScanner(_config, _store, logger, binding));
        // Every status is kept, and the tests read the last one to see how a cycle ended.
        _worker.StatusChanged += (_, status) => _statuses.Add(status);
    }

    public void Dispose()
    {
        _worker.Dispose();
        Directory.Delete(_folder, true);
    }

    private void WriteHdb(params HdbTestFile.Qso[] qsos)
    {
        HdbTestFile.Write(_config.HamlogHdbPath, qsos);
        // Settled already, so the snapshot does not wait.
        File.SetLastWriteTimeUtc(_config.HamlogHdbPath, DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task FirstCycleSendsEveryRecordAndTheNextOnlyWhatChanged()
    {
        WriteHdb(new("JA1AAA", 1), new("JA1BBB", 2), new("JA1CCC", 3));
        await _worker.RunOnceFromUiAsync();
        Assert.Equal(new[] { "added:1", "added:2", "added:3" }, _server.HamlogChanges.Single());

        // Record 3 is dropped and record 2's remarks change, so only these two go out.
        WriteHdb(new("JA1AAA", 1), new("JA1BBB", 2, Remarks1: "QSL via bureau"));
        await _worker.RunOnceFromUiAsync();

        Assert.Equal(new[] { "updated:2", "deleted:3" }, _server.HamlogChanges[1]);
        Assert.Equal("idle", _statuses.Last().Kind);
    }

    [Fact]
    public async Task TheBaselineMovesOnlyOnceTheServerHasTakenTheBatch()
    {
        WriteHdb(new("JA1AAA", 1), new("JA1BBB", 2));
        // The handler still records the batch but answers 500.
        _server.RefuseImports = true;
        await _worker.RunOnceFromUiAsync();

        // Nothing moved: the baseline is empty and the batch sits in the outbox after one attempt.
        Assert.Empty(await _store.GetHamlogBaselineAsync(default));
        Assert.Equal(1, Assert.Single(await _store.GetOutboxItemsAsync(10, default)).Attempts);
        Assert.Equal("error", _statuses.Last().Kind);

        _server.RefuseImports = false;
        await _worker.RunOnceFromUiAsync();

        // The same batch went again, not a new diff, and only then did the baseline move.
        Assert.Equal(_server.HamlogChanges[0], _server.HamlogChanges[1]);
        Assert.Equal(2, (await _store.GetHamlogBaselineAsync(default)).Count);
        Assert.Empty(await _store.GetOutboxItemsAsync(10, default));
    }

    [Fact]
    public async Task AnUnrelatedHdbIsHeldBackUntilTheOneShotApproval()
    {
        WriteHdb(new("JA1AAA", 1), new("JA1BBB", 2), new("JA1CCC", 3));
        await _worker.RunOnceFromUiAsync();

        // Three QSOs with other calls now fill the three known record numbers.
        WriteHdb(new("JR9XXX", 11), new("JR9YYY", 12), new("JR9ZZZ", 13));
        await _worker.RunOnceFromUiAsync();
        // No second batch was sent, and the status message carries the mass-change text.
        Assert.Single(_server.HamlogChanges);
        Assert.Contains("大量変化", _statuses.Last().Message);

        // The approval lets the held diff go out on the next cycle, after which the flag is
        // cleared and the config saved once.
        _config.PrimaryBinding.ApproveNextHdbMassChange = true;
        await _worker.RunOnceFromUiAsync();

        Assert.Equal(new[] { "updated:1", "updated:2", "updated:3" }, _server.HamlogChanges[1]);
        Assert.False(_config.PrimaryBinding.ApproveNextHdbMassChange);
        Assert.Equal(1, _saves);
    }

    [Fact]
    public async Task AnHdbWithNoRecordsYetSyncsAsEmpty()
    {
        // A new logbook's file ends right after the one-byte header terminator.
        WriteHdb();
        await _worker.RunOnceFromUiAsync();

        // Empty file against an empty baseline gives no changes, so no import request is made.
        Assert.Empty(_server.HamlogChanges);
        Assert.Equal("idle", _statuses.Last().Kind);
    }

    [Fact]
    public async Task AMissingHdbHoldsBackNeitherTheWsjtLogNorTheServerJobs()
    {
        // No Hamlog.hdb at the configured path.
        _config.WsjtXLogPath = Path.Combine(_folder, "wsjtx_log.adi");
        File.WriteAllText(_config.WsjtXLogPath, "<call:6>JA1AAA <qso_date:8>20240501 <time_on:6>120000 <band:3>20m <mode:3>FT8 <EOR>\n");
        // One lease answer with a job for JA1AAA, which the handler clears after the first lease.
        _server.LookupJob = """{"jobs":[{"jobId":"job-1","leaseToken":"lease-1","callsign":"JA1AAA"}]}""";

        await _worker.RunOnceFromUiAsync();

        // Both the WSJT-X import and the lookup result were posted, although the cycle ends in
        // error.
        Assert.Contains("/api/agent/wsjt/log-import", _server.Paths);
        Assert.Contains("/api/agent/jobs/userlist-lookup/job-1/result", _server.Paths);
        Assert.Equal("error", _statuses.Last().Kind);
        Assert.Contains("Hamlog.hdb was not found", _statuses.Last().Message);
    }

    /// <summary>
    /// Answers every request in-process: it logs the path, records each import batch as
    /// changeType:recordNo strings, and replies OK unless told to refuse imports.
    /// </summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        public List<string[]> HamlogChanges { get; } = new();
        public List<string> Paths { get; } = new();
        public bool RefuseImports { get; set; }

        /// <summary>The answer to the next userlist-lookup lease, given once.</summary>
        public string? LookupJob { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            Paths.Add(path);
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            // The job is handed out once; later lease calls fall through to an empty jobs list.
            if (path == "/api/agent/jobs/userlist-lookup/lease" && LookupJob is { } job)
            {
                LookupJob = null;
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(job) };
            }

            if (path == "/api/agent/hamlog/import")
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                // The batch is recorded before the refusal check, so failed attempts show up in
                // HamlogChanges too.
                HamlogChanges.Add(document.RootElement.GetProperty("changes").EnumerateArray()
                    .Select(change => $"{change.GetProperty("changeType").GetString()}:{change.GetProperty("record").GetProperty("recordNo").GetInt32()}")
                    .ToArray());
                if (RefuseImports)
                {
                    return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent("""{"error":"unavailable","message":"try later"}"""),
                    };
                }
            }

            // Lease paths get no jobs, and every other path gets a generic accepted body.
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(path.EndsWith("/lease") ? """{"jobs":[]}""" : """{"accepted":1}"""),
            };
        }
    }
}
