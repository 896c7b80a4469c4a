using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace DalriRix.Agent;

/// <summary>
/// One logbook's sync loop. Each cycle: HAMLOG snapshot → diff with the baseline → outbox, WSJT
/// imports, UDP candidates, hQSL folder scan, outbox flush, then the server's jobs. Cycles run every
/// ScanIntervalSeconds, and at once on SignalScan, 今すぐ同期 or a server event. Only one cycle runs
/// at a time.
/// </summary>
internal sealed partial class AgentWorker : IDisposable
{
    internal const string HamlogOutboxKind = "hamlog-import-batch";
    private const int OutboxFlushLimit = 100;
    private static readonly TimeSpan EventReconnectDelay = TimeSpan.FromSeconds(30);

    private readonly AgentConfig _config;
    private readonly HamlogSnapshotService _snapshotService;
    private readonly HdbReader _hdbReader;
    private readonly LocalStateStore _stateStore;
    private readonly ServerClient _serverClient;
    private readonly WsjtLogImporter _wsjtImporter;
    private readonly AgentLogger _logger;
    private readonly HamlogCopyDataClient _copyDataClient;
    private readonly AgentBinding _binding;
    private readonly SemaphoreSlim _hamlogMessageLock;
    private readonly HamlogAutoStarter _autoStarter;
    private readonly Action _saveConfig;
    private readonly HqslFolderScanner _folderScanner;
    private readonly SemaphoreSlim _cycleLock = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource _cycleCancellation = new();
    private CancellationTokenSource _eventStreamReopen = new();
    private Task? _loop;
    private Task? _events;
    private volatile bool _stopRequested;
    private volatile bool _processing;
    private volatile ServerInstanceMismatchException? _instanceMismatch;

    public AgentWorker(
        AgentConfig config,
        HamlogSnapshotService snapshotService,
        HdbReader hdbReader,
        LocalStateStore stateStore,
        ServerClient serverClient,
        WsjtLogImporter wsjtImporter,
        AgentLogger logger,
        HamlogCopyDataClient copyDataClient,
        AgentBinding binding,
        SemaphoreSlim hamlogMessageLock,
        HamlogAutoStarter autoStarter,
        Action saveConfig,
        HqslFolderScanner folderScanner)
    {
        _config = config;
        _snapshotService = snapshotService;
        _hdbReader = hdbReader;
        _stateStore = stateStore;
        _serverClient = serverClient;
        _wsjtImporter = wsjtImporter;
        _logger = logger;
        _copyDataClient = copyDataClient;
        _binding = binding;
        _hamlogMessageLock = hamlogMessageLock;
        _autoStarter = autoStarter;
        _saveConfig = saveConfig;
        _folderScanner = folderScanner;
    }

    public event EventHandler<AgentStatus>? StatusChanged;

    /// <summary>True while a cycle runs; the updater applies only between cycles.</summary>
    public bool IsProcessingJobs => _processing;

    public void Start()
    {
        _loop ??= Task.Run(() => RunLoopAsync(_lifetime.Token));
        _events ??= Task.Run(() => ListenEventsAsync(_lifetime.Token));
    }

    public void SignalScan()
    {
        // The wake semaphore holds at most one signal, so a burst of signals runs one cycle.
        try
        {
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException)
        {
        }
    }

    public Task RunOnceFromUiAsync() => RunCycleGuardedAsync();

    /// <summary>
    /// Lets no new cycle start and waits up to timeout for a running one to finish; a cycle still
    /// running after that is cancelled.
    /// </summary>
    public async Task RequestGracefulStopAsync(TimeSpan timeout)
    {
        _stopRequested = true;
        if (await _cycleLock.WaitAsync(timeout).ConfigureAwait(false))
        {
            _cycleLock.Release();
            return;
        }

        _logger.Info($"A sync cycle was still running after {timeout.TotalSeconds:0} s; cancelling it.");
        _cycleCancellation.Cancel();
    }

    public void ResumeAfterAbortedStop()
    {
        _stopRequested = false;
        SignalScan();
    }

    /// <summary>
    /// After re-pairing: a server-instance stop is lifted, the event stream, signed for the old
    /// agent id, is reopened with the new one, and a cycle runs at once.
    /// </summary>
    public void NotifyRepaired()
    {
        _instanceMismatch = null;
        Interlocked.Exchange(ref _eventStreamReopen, new CancellationTokenSource()).Cancel();
        SignalScan();
    }

    public void Dispose()
    {
        _stopRequested = true;
        _lifetime.Cancel();
        _cycleCancellation.Cancel();
    }

    private void ReportStatus(AgentStatus status) => StatusChanged?.Invoke(this, status);

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await RunCycleGuardedAsync().ConfigureAwait(false);
            try
            {
                await _wake.WaitAsync(TimeSpan.FromSeconds(Math.Max(15, _config.ScanIntervalSeconds)), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Each job queued by the server wakes the loop; the stream is reopened after a break, and at
    /// once after re-pairing.
    /// </summary>
    private async Task ListenEventsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            using var streamCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _eventStreamReopen.Token);
            try
            {
                if (_config.ServerEventsEnabled && IsPaired && _instanceMismatch is null)
                {
                    try
                    {
                        await _serverClient.ListenServerEventsAsync(_ => SignalScan(), streamCancellation.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.Detail($"Server event stream closed: {ex.Message}");
                    }
                }

                await Task.Delay(EventReconnectDelay, streamCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown ends the loop; re-pairing (NotifyRepaired) reopens the stream at once.
            }
        }
    }

    private bool IsPaired => !string.IsNullOrWhiteSpace(_config.ServerBaseUrl) && !string.IsNullOrWhiteSpace(_binding.AgentId);

    private async Task RunCycleGuardedAsync()
    {
        if (_stopRequested || _lifetime.IsCancellationRequested)
        {
            return;
        }

        await _cycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopRequested)
            {
                return;
            }

            if (_cycleCancellation.IsCancellationRequested)
            {
                _cycleCancellation = new CancellationTokenSource();
            }

            _processing = true;
            ReportStatus(AgentStatus.Working("同期中..."));
            ReportStatus(await RunCycleAsync(_cycleCancellation.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (_stopRequested)
        {
            _logger.Info("Sync cycle cancelled for shutdown.");
        }
        catch (ServerInstanceMismatchException ex)
        {
            // Another server (or a reset one) answers at this URL: nothing more is sent until the
            // agent is paired again.
            _instanceMismatch = ex;
            _logger.Error("Server instance mismatch; syncing stopped until re-pairing.", ex);
            ReportStatus(InstanceMismatchStatus(ex));
        }
        catch (HamlogMassChangeDetectedException ex)
        {
            _logger.Error("HAMLOG mass change detected; nothing was sent.", ex);
            ReportStatus(AgentStatus.Error(
                $"Hamlog.hdbの大量変化を検知したため同期を止めました（既知{ex.BaselineCount}件中、別の交信への置換{ex.UpdatedCount}件・消失{ex.MissingCount}件）。" +
                "意図した変更なら設定の「HDB大量変化を承認...」で承認してください。"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            _logger.Error("Sync cycle failed: the server could not be reached.", ex);
            ReportStatus(AgentStatus.Warning($"サーバに接続できません: {ex.Message}"));
        }
        catch (Exception ex)
        {
            _logger.Error("Sync cycle failed.", ex);
            ReportStatus(AgentStatus.Error($"同期に失敗しました: {ex.Message}"));
        }
        finally
        {
            _processing = false;
            _cycleLock.Release();
        }
    }

    private static AgentStatus InstanceMismatchStatus(ServerInstanceMismatchException ex) =>
        AgentStatus.Error("サーバが別のインスタンスに変わったため同期を止めました。サーバとペアリングし直してください。");

    private async Task<AgentStatus> RunCycleAsync(CancellationToken cancellationToken)
    {
        if (_instanceMismatch is { } mismatch)
        {
            return InstanceMismatchStatus(mismatch);
        }

        if (!IsPaired)
        {
            return AgentStatus.Idle("サーバと未ペアリングです。");
        }

        var imported = AdifImportSummary.Empty;
        ExceptionDispatchInfo? hamlogFailure = null;
        if (!_binding.IsLookupOnly)
        {
            try
            {
                await ScanHamlogAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A HAMLOG failure (missing file, held mass change, unreadable .hdb) holds back none
                // of the other sources or the server jobs; it is raised after them for the status.
                hamlogFailure = ExceptionDispatchInfo.Capture(ex);
            }

            imported = await _wsjtImporter.ImportAsync(cancellationToken).ConfigureAwait(false);
            // After the log import, so a QSO the log already holds goes up as confirmed.
            await _stateStore.QueueUdpCandidatesAsync(_binding.AgentId, cancellationToken).ConfigureAwait(false);
            await _folderScanner.ScanAsync(cancellationToken).ConfigureAwait(false);
            await FlushOutboxAsync(cancellationToken).ConfigureAwait(false);
        }

        // Server jobs (HAMLOG write/modify, userlist lookup, LoTW, hQSL images).
        await RunServerJobsAsync(cancellationToken).ConfigureAwait(false);
        hamlogFailure?.Throw();

        return imported.Count > 0
            ? AgentStatus.AdifImported(AgentStatus.AdifImportedMessage(imported.Count, imported.SingleCallsign))
            : AgentStatus.Idle($"同期済み（{DateTime.Now:HH:mm}）");
    }

    /// <summary>
    /// Diffs the .hdb copy with the baseline and queues the changes. While an earlier HAMLOG batch
    /// still waits in the outbox the scan is skipped, since the baseline has not moved yet.
    /// </summary>
    private async Task ScanHamlogAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_binding.HamlogHdbPath)
            || await _stateStore.CountOutboxAsync(HamlogOutboxKind, cancellationToken).ConfigureAwait(false) > 0)
        {
            return;
        }

        var snapshot = await _snapshotService.CreateSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var records = _hdbReader.ReadRecords(snapshot.SnapshotPath);
        var fieldByteLengths = _hdbReader.ReadFieldByteLengths(snapshot.SnapshotPath);
        var baseline = await _stateStore.GetHamlogBaselineAsync(cancellationToken).ConfigureAwait(false);
        var changes = DiffWithBaseline(records, baseline, out var replaced, out var missing);

        if (IsMassChange(baseline.Count, replaced, missing))
        {
            if (!_binding.ApproveNextHdbMassChange)
            {
                throw new HamlogMassChangeDetectedException(baseline.Count, replaced, missing);
            }

            // The approval covers this one scan only.
            _binding.ApproveNextHdbMassChange = false;
            _saveConfig();
            _logger.Info($"HAMLOG mass change approved and sent. baseline={baseline.Count}, replaced={replaced}, missing={missing}.");
        }

        if (changes.Count == 0)
        {
            return;
        }

        var batch = HamlogImportBatch.From(snapshot, _binding.AgentId, records, changes, fieldByteLengths);
        await _stateStore.EnqueueOutboxAsync(HamlogOutboxKind, JsonSerializer.Serialize(batch, ServerJson.Options), cancellationToken).ConfigureAwait(false);
        _logger.Info($"Queued HAMLOG changes. changes={changes.Count}, records={records.Count}.");
    }

    /// <summary>
    /// Added: a record number the baseline lacks; updated: a known number whose fingerprint
    /// changed; deleted: a known number no longer present. replaced counts the updates whose
    /// contact fields (stable key) changed too, i.e. another QSO now stands at that number.
    /// </summary>
    internal static IReadOnlyList<HamlogRecordChange> DiffWithBaseline(
        IReadOnlyList<HamlogRecord> records,
        IReadOnlyDictionary<int, (string Fingerprint, string StableKey)> baseline,
        out int replaced,
        out int missing)
    {
        var changes = new List<HamlogRecordChange>();
        replaced = 0;
        var present = new HashSet<int>();
        foreach (var record in records)
        {
            present.Add(record.RecordNo);
            if (!baseline.TryGetValue(record.RecordNo, out var known))
            {
                changes.Add(new HamlogRecordChange(HamlogChangeTypes.Added, record));
            }
            else if (known.Fingerprint != record.Fingerprint)
            {
                changes.Add(new HamlogRecordChange(HamlogChangeTypes.Updated, record));
                if (known.StableKey != record.StableKey)
                {
                    replaced++;
                }
            }
        }

        var deleted = baseline.Where(entry => !present.Contains(entry.Key)).OrderBy(entry => entry.Key).ToList();
        missing = deleted.Count;
        foreach (var (recordNo, known) in deleted)
        {
            changes.Add(new HamlogRecordChange(
                HamlogChangeTypes.Deleted,
                new HamlogRecord(recordNo, true, known.Fingerprint, known.StableKey, "", "", "", false, "", "", "", 0, "", "", "", "", "", "", "", "")));
        }

        return changes;
    }

    /// <summary>More than half of the known records replaced or gone (and at least two).</summary>
    internal static bool IsMassChange(int baselineCount, int replaced, int missing)
    {
        var affected = replaced + missing;
        return baselineCount > 0 && affected >= 2 && affected * 2 > baselineCount;
    }

    /// <summary>
    /// Sends queued uploads oldest first. A HAMLOG batch moves the baseline only once the server
    /// has taken it. A connection failure stops the flush; a refused item is counted and skipped,
    /// and the first refusal is raised after the rest were tried.
    /// </summary>
    private async Task FlushOutboxAsync(CancellationToken cancellationToken)
    {
        ServerApiException? refused = null;
        foreach (var item in await _stateStore.GetOutboxItemsAsync(OutboxFlushLimit, cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await _serverClient.UploadOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
            }
            catch (ServerApiException ex)
            {
                await _stateStore.RecordOutboxFailureAsync(item.Id, CancellationToken.None).ConfigureAwait(false);
                _logger.Error($"Upload refused by the server. kind={item.Kind}, attempts={item.Attempts + 1}.", ex);
                refused ??= ex;
                continue;
            }
            catch (Exception ex) when (ex is not ServerInstanceMismatchException and not OperationCanceledException)
            {
                await _stateStore.RecordOutboxFailureAsync(item.Id, CancellationToken.None).ConfigureAwait(false);
                throw;
            }

            if (item.Kind == HamlogOutboxKind)
            {
                var batch = JsonSerializer.Deserialize<HamlogImportBatch>(item.PayloadJson, ServerJson.Options)!;
                await _stateStore.ApplyHamlogChangesAsync(batch.Changes, CancellationToken.None).ConfigureAwait(false);
            }

            await _stateStore.DeleteOutboxItemAsync(item.Id, CancellationToken.None).ConfigureAwait(false);
            _logger.Detail($"Uploaded outbox item. kind={item.Kind}, id={item.Id}.");
        }

        if (refused is not null)
        {
            throw refused;
        }
    }
}
