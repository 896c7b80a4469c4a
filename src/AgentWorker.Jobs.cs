namespace DalriRix.Agent;

internal sealed partial class AgentWorker
{
    internal const string HamlogWriteJobKind = "hamlog-write";
    internal const string HamlogModifyJobKind = "hamlog-modify";
    internal const string UserlistLookupJobKind = "userlist-lookup";
    internal const string LotwUploadJobKind = "lotw-upload";
    internal const string HqslImageJobKind = "hqsl-image";

    // Phases of a stored HAMLOG write-job run. "deferred" means nothing reached HAMLOG, so the job
    // may be sent when it is leased again; after "sending" it never is.
    private const string HamlogWriteSendingPhase = "sending";
    private const string HamlogWriteDonePhase = "done";
    private const string HamlogWriteDeferredPhase = "deferred";

    /// <summary>
    /// Leases and runs every job kind this binding may take (lookup-only: lookups only), reporting
    /// each result to the server.
    /// </summary>
    private async Task RunServerJobsAsync(CancellationToken cancellationToken)
    {
        var kinds = JobKindsFor(_binding);
        if (kinds.Contains(HamlogWriteJobKind))
        {
            await RunHamlogWriteJobsAsync(cancellationToken).ConfigureAwait(false);
        }

        if (kinds.Contains(HamlogModifyJobKind))
        {
            await RunHamlogModifyJobsAsync(cancellationToken).ConfigureAwait(false);
        }

        if (kinds.Contains(UserlistLookupJobKind))
        {
            await RunUserlistLookupJobsAsync(cancellationToken).ConfigureAwait(false);
        }

        if (kinds.Contains(LotwUploadJobKind))
        {
            await RunLotwUploadJobsAsync(cancellationToken).ConfigureAwait(false);
        }

        if (kinds.Contains(HqslImageJobKind))
        {
            await RunHqslImageJobsAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The job kinds a binding leases: a lookup-only agent takes lookups only, and hQSL
    /// images are served only when the binding allows it.</summary>
    internal static IReadOnlyList<string> JobKindsFor(AgentBinding binding)
    {
        if (binding.IsLookupOnly)
        {
            return [UserlistLookupJobKind];
        }

        string[] kinds = [HamlogWriteJobKind, HamlogModifyJobKind, UserlistLookupJobKind, LotwUploadJobKind];
        return binding.HqslImageServeEnabled ? [.. kinds, HqslImageJobKind] : kinds;
    }

    private async Task RunHamlogWriteJobsAsync(CancellationToken cancellationToken)
    {
        var batch = await _serverClient.LeaseHamlogWriteJobsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in batch.Jobs)
        {
            await RunJobAsync(
                "HAMLOG write",
                job.JobId,
                async () =>
                {
                    var fieldByteLengths = ReadHamlogFieldByteLengths();
                    var result = await ExchangeWithHamlogAsync(
                        () => WriteHamlogJobOnceAsync(
                            _stateStore,
                            job,
                            () => _copyDataClient.WriteQso(new HamlogCopyDataPayload(job.Lines), job.ConfirmSave, _binding.HamlogHdbPath, fieldByteLengths),
                            cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                    _logger.Info($"HAMLOG write job {job.JobId}: {result.Status}. {result.Message}");
                    ReportStatus(HamlogJobStatus("交信の書き込み", result));
                    await _serverClient.ReportHamlogWriteJobResultAsync(job.JobId, new HamlogWriteJobResult(job.LeaseToken, result.Status, result.Message), cancellationToken).ConfigureAwait(false);
                },
                // An error here may come after HAMLOG took the QSO (e.g. while reporting), so the
                // server is told the outcome is unknown rather than failed.
                message => _serverClient.ReportHamlogWriteJobResultAsync(job.JobId, new HamlogWriteJobResult(job.LeaseToken, "unknown", message), cancellationToken)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a write job to HAMLOG at most once: the run is stored as "sending" before send runs
    /// and as "done" with its result after. A job found "done" gets its stored result again, and
    /// one still "sending" (the agent stopped mid-send) is reported unknown without a resend, so a
    /// QSO is never saved twice.
    /// </summary>
    internal static async Task<HamlogWriteResult> WriteHamlogJobOnceAsync(
        LocalStateStore stateStore,
        HamlogWriteJob job,
        Func<HamlogWriteResult> send,
        CancellationToken cancellationToken)
    {
        var run = await stateStore.GetHamlogWriteJobRunAsync(job.JobId, cancellationToken).ConfigureAwait(false);
        if (run is { Phase: HamlogWriteDonePhase })
        {
            return new HamlogWriteResult(run.ResultStatus, run.ResultMessage);
        }

        if (run is { Phase: HamlogWriteSendingPhase })
        {
            return HamlogWriteResult.Unknown("The agent stopped while this job was being sent to HAMLOG. It is not sent again; check in HAMLOG whether the QSO was saved.");
        }

        await stateStore.SaveHamlogWriteJobRunAsync(new HamlogWriteJobRun(job.JobId, HamlogWriteSendingPhase, job, "", ""), cancellationToken).ConfigureAwait(false);
        HamlogWriteResult result;
        try
        {
            result = send();
        }
        catch (Exception ex)
        {
            result = HamlogWriteResult.Unknown("The HAMLOG write stopped with an error, so whether the QSO was entered is unknown: " + ex.Message);
        }

        // The result is kept even when the worker is stopping, since HAMLOG may already hold it.
        var phase = result.Status == "deferred" ? HamlogWriteDeferredPhase : HamlogWriteDonePhase;
        await stateStore.SaveHamlogWriteJobRunAsync(new HamlogWriteJobRun(job.JobId, phase, job, result.Status, result.Message), CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <summary>Tray status for a HAMLOG write or modify result; action is the Japanese name of
    /// the operation.</summary>
    internal static AgentStatus HamlogJobStatus(string action, HamlogWriteResult result) => result.Status switch
    {
        "succeeded" => AgentStatus.HamlogWriteSucceeded($"HAMLOGへの{action}が完了しました。"),
        "deferred" => AgentStatus.HamlogWriteDeferred($"HAMLOGへの{action}を保留しています: {result.Message}"),
        // The fields wait in HAMLOG's input window for the operator to save them.
        "message_sent" => AgentStatus.HamlogActionRequired("HAMLOGに交信を入力しました。内容を確認して保存してください。"),
        _ => AgentStatus.HamlogActionRequired($"HAMLOGへの{action}を確認してください（{result.Status}）: {result.Message}"),
    };

    private async Task RunHamlogModifyJobsAsync(CancellationToken cancellationToken)
    {
        var batch = await _serverClient.LeaseHamlogModifyJobsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in batch.Jobs)
        {
            await RunJobAsync(
                "HAMLOG modify",
                job.JobId,
                async () =>
                {
                    var fieldByteLengths = ReadHamlogFieldByteLengths();
                    var request = new HamlogModifyRequest(job.RecordNumber, job.Before, job.After);
                    var result = await ExchangeWithHamlogAsync(
                        () => Task.FromResult(_copyDataClient.ModifyRecord(request, expectedDatabasePath: _binding.HamlogHdbPath, fieldByteLengths: fieldByteLengths)),
                        cancellationToken).ConfigureAwait(false);
                    _logger.Info($"HAMLOG modify job {job.JobId}: {result.Status}. {result.Message}");
                    ReportStatus(HamlogJobStatus("記録の修正", result));
                    await _serverClient.ReportHamlogModifyJobResultAsync(job.JobId, new HamlogWriteJobResult(job.LeaseToken, result.Status, result.Message), cancellationToken).ConfigureAwait(false);
                },
                message => _serverClient.ReportHamlogModifyJobResultAsync(job.JobId, new HamlogWriteJobResult(job.LeaseToken, "failed", message), cancellationToken)).ConfigureAwait(false);
        }
    }

    private async Task RunUserlistLookupJobsAsync(CancellationToken cancellationToken)
    {
        var batch = await _serverClient.LeaseUserlistLookupJobsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in batch.Jobs)
        {
            await RunJobAsync(
                "Userlist lookup",
                job.JobId,
                async () =>
                {
                    var envelope = await ExchangeWithHamlogAsync(() => Task.FromResult(_copyDataClient.LookupUserlist(job.Callsign)), cancellationToken).ConfigureAwait(false);
                    await _serverClient.ReportUserlistLookupJobResultAsync(job.JobId, new HamlogUserlistLookupJobResult(job.LeaseToken, envelope.Status, envelope.Message, envelope.Result), cancellationToken).ConfigureAwait(false);
                },
                message => _serverClient.ReportUserlistLookupJobResultAsync(job.JobId, new HamlogUserlistLookupJobResult(job.LeaseToken, "failed", message, null), cancellationToken)).ConfigureAwait(false);
        }
    }

    private async Task RunLotwUploadJobsAsync(CancellationToken cancellationToken)
    {
        var batch = await _serverClient.LeaseLotwUploadJobsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var job in batch.Jobs)
        {
            await RunJobAsync(
                "LoTW upload",
                job.JobId,
                async () =>
                {
                    var run = await new TqslRunner(_config).UploadAdifAsync(job.Adif, job.StationLocation, cancellationToken).ConfigureAwait(false);
                    _logger.Info($"LoTW upload job {job.JobId}: {run.Status} (exit code {run.ExitCode?.ToString() ?? "none"}). {run.Message}");
                    await _serverClient.ReportLotwUploadJobResultAsync(job.JobId, new LotwUploadJobResult(job.LeaseToken, run.Status, run.Message, run.ExitCode), cancellationToken).ConfigureAwait(false);
                    if (run.Status == "uploaded")
                    {
                        ReportStatus(AgentStatus.LotwUploaded(AgentStatus.LotwUploadedMessage(job.RecordCount, run.ExitCode)));
                    }
                },
                message => _serverClient.ReportLotwUploadJobResultAsync(job.JobId, new LotwUploadJobResult(job.LeaseToken, "failed", message, null), cancellationToken)).ConfigureAwait(false);
        }
    }

    private async Task RunHqslImageJobsAsync(CancellationToken cancellationToken)
    {
        var batch = await _serverClient.LeaseHqslImageJobsAsync(cancellationToken).ConfigureAwait(false);
        // The same settle time as the folder scan, so a file still being written is not served.
        var settle = TimeSpan.FromSeconds(Math.Max(1, _config.StableFileSeconds));
        foreach (var job in batch.Jobs)
        {
            await RunJobAsync(
                "hQSL image",
                job.JobId,
                async () =>
                {
                    var failure = ReadHqslImageJob(_binding, job, settle, cancellationToken, out var image, out var message);
                    if (failure is null)
                    {
                        await _serverClient.UploadHqslImageAsync(job, image, message, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.Info($"hQSL image job {job.JobId}: {failure.Status}. {failure.Message}");
                        await _serverClient.ReportHqslImageJobFailureAsync(job.JobId, failure, cancellationToken).ConfigureAwait(false);
                    }
                },
                message => _serverClient.ReportHqslImageJobFailureAsync(job.JobId, new HqslImageJobFailure(job.LeaseToken, "failed", message), cancellationToken)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the job's image and, when the job names one, its message. Returns null with both
    /// read, or the failure to report (with the provider's status, e.g. "not-found") for the first
    /// file that could not be served.
    /// </summary>
    internal static HqslImageJobFailure? ReadHqslImageJob(
        AgentBinding binding,
        HqslImageJob job,
        TimeSpan settle,
        CancellationToken cancellationToken,
        out byte[] image,
        out byte[]? message)
    {
        image = [];
        message = null;
        var imageResult = HqslImageProvider.Read(binding, job, settle, () => DateTime.UtcNow, cancellationToken);
        if (imageResult.Data is null)
        {
            return new HqslImageJobFailure(job.LeaseToken, imageResult.Status, $"hQSL image {job.FileName}: {imageResult.Status} {imageResult.Message}".TrimEnd());
        }

        image = imageResult.Data;
        var messageResult = HqslImageProvider.ReadMessage(binding, job, settle, () => DateTime.UtcNow, cancellationToken);
        if (messageResult.Status == "not-requested")
        {
            return null;
        }

        if (messageResult.Data is null)
        {
            return new HqslImageJobFailure(job.LeaseToken, messageResult.Status, $"hQSL message {job.MessageFileName}: {messageResult.Status} {messageResult.Message}".TrimEnd());
        }

        message = messageResult.Data;
        return null;
    }

    /// <summary>
    /// Runs one job; an error in it is logged and reported as that job's failure so the next job
    /// still runs. Cancellation, and connection errors while reporting, go up to the worker.
    /// </summary>
    private async Task RunJobAsync(string kind, string jobId, Func<Task> run, Func<string, Task> reportFailure)
    {
        try
        {
            await run().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error($"{kind} job {jobId} failed.", ex);
            try
            {
                await reportFailure(ex.Message).ConfigureAwait(false);
            }
            catch (ServerApiException reportError)
            {
                _logger.Error($"{kind} job {jobId}: the server refused the failure report.", reportError);
            }
        }
    }

    /// <summary>
    /// Starts HAMLOG first when auto-start is on (outside the lock: its probe takes the lock), then
    /// holds the HAMLOG message lock for the whole exchange.
    /// </summary>
    private async Task<T> ExchangeWithHamlogAsync<T>(Func<Task<T>> exchange, CancellationToken cancellationToken)
    {
        if (_config.AutoStartHamlogEnabled)
        {
            await _autoStarter.EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
        }

        await _hamlogMessageLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await exchange().ConfigureAwait(false);
        }
        finally
        {
            _hamlogMessageLock.Release();
        }
    }

    /// <summary>The binding's real HDB column lengths, or null (the fixed limits apply) when the
    /// file is not set or cannot be read.</summary>
    private IReadOnlyDictionary<string, int>? ReadHamlogFieldByteLengths()
    {
        if (string.IsNullOrWhiteSpace(_binding.HamlogHdbPath))
        {
            return null;
        }

        try
        {
            return _hdbReader.ReadFieldByteLengths(_binding.HamlogHdbPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.Detail($"HAMLOG field lengths could not be read from {_binding.HamlogHdbPath}: {ex.Message}");
            return null;
        }
    }
}
