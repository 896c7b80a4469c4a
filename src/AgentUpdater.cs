/*
 * Keeps the installed agent up to date in the background. A loop started by Start waits, checks
 * the feed derived from the configured server URL, downloads the full package, and then raises
 * ApplyRequested while the apply guards hold. The update is applied only through ApplyAndRestart
 * or ApplyOnExitIfPending, and like TryBeginApply they first re-run VerifyPendingBeforeApply.
 * PendingUpdate, _pendingVerified and _pendingRequiresVerification form one piece of shared state
 * that CheckAndDownloadAsync fills and VerifyPendingBeforeApply clears together. _manager is
 * replaced by each check that reaches the feed.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using DalriRix.Agent.UpdateTrust;

namespace DalriRix.Agent;

/// <summary>
/// Velopackを使ったバックグラウンド自動アップデーター。
/// 起動後しばらくしてから定期チェックし、新版があればフルパッケージをダウンロードしておく。
/// 適用は「HAMLOG書き込み中でない」かつ「複数起動でない」の両方を満たした瞬間に
/// 行い、満たさなければ1分後の再確認を待つ（ダウンロード済みの更新は捨てない）。
///
/// 方針:
///   - 適用のトリガーはタイマーにもUIにも置かない。ApplyRequested を発行して、
///     実際の適用可否の判断を購読側のディスパッチャに委ねる。
///   - ダウンロードは状態遷移に関わらず常に走らせてよい。適用だけを強く制約する。
///   - Velopack 未導入（dotnet run・開発時）ではすべて何もしない。
/// </summary>
internal sealed class AgentUpdater : IDisposable
{
    /// <summary>
    /// After a check finds nothing, the loop sleeps for CheckInterval. While a downloaded update
    /// waits, it wakes every ApplyRetryInterval to re-test the guards. StartupDelay runs once,
    /// before the first check.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan ApplyRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
    private readonly AgentConfig _config;
    private readonly AgentLogger _logger;
    private readonly Func<bool> _isBusy;
    /// <summary>
    /// Cancelled by Dispose. The loop, its delays and CheckNowAsync all share this token, so
    /// cancelling it stops both manual and periodic downloads.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private Task? _loopTask;
    /// <summary>
    /// Set before each check starts, so it can be non-null even when nothing is pending; the apply
    /// paths also require PendingUpdate.
    /// </summary>
    private UpdateManager? _manager;
    private bool _disposed;

    /// <summary>更新状態が変わったときに通知する。</summary>
    public event EventHandler<AgentUpdateState>? StateChanged;

    /// <summary>ダウンロード済みの更新を適用してよい条件がそろったときに発行する。</summary>
    public event EventHandler? ApplyRequested;

    public AgentUpdateState State { get; private set; } = AgentUpdateState.Inactive;

    /// <summary>ダウンロード済みで適用待ちの更新。無ければ null。</summary>
    public VelopackAsset? PendingUpdate { get; private set; }

    /// <summary>ダウンロード済みの新版のうち、署名＋マニフェスト検証を通過したもの。</summary>
    private UpdateTrust.VerifiedPackage? _pendingVerified;
    /// <summary>
    /// 適用待ちの更新が署名検証つきでダウンロードされたものか。
    /// 真なら、いかなる適用経路（ディスパッチャからの適用や終了時適用を含む）も
    /// 必ず適用直前に検証を再実行する。
    /// </summary>
    private bool _pendingRequiresVerification;

    public AgentUpdater(AgentConfig config, AgentLogger logger, Func<bool> isBusy)
    {
        _config = config;
        _logger = logger;
        _isBusy = isBusy;
    }

    /// <summary>定期チェックを開始する。Velopack未導入なら何もしない。</summary>
    public void Start()
    {
        // Velopack でインストールされていない開発実行では、Velopack の処理に一切入らない。
        if (!UpdateEnvironment.IsInstalled)
        {
            _logger.Detail("Auto update is inactive because this is not a Velopack installation.");
            SetState(AgentUpdateState.Inactive);
            return;
        }

        CleanStalePackageCache();
        _loopTask = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>
    /// 署名なしで展開された可能性のある既存の nupkg を削除する。
    /// ローカルキャッシュは再検証なしには再利用できないため、署名検証つき（埋め込みルートあり）
    /// のビルドでのみ、起動時に一度 .nupkg を Packages ディレクトリから削除する。
    /// ルートなしの開発ビルドでは何もしない。
    /// </summary>
    private void CleanStalePackageCache()
    {
        if (UpdateTrustBootstrap.LoadEmbeddedRootBytes() is null)
        {
            return;
        }
        try
        {
            string packagesDir = VelopackLocator.Current.PackagesDir;
            if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir))
            {
                return;
            }
            // Only .nupkg files directly inside the packages directory are deleted; subdirectories
            // are not searched.
            foreach (string file in Directory.EnumerateFiles(packagesDir, "*.nupkg"))
            {
                File.Delete(file);
                _logger.Detail("Deleted unverified cached package: " + Path.GetFileName(file));
            }
        }
        catch (Exception ex)
        {
            // A failure on any file, such as a locked one, ends the loop, so the remaining files
            // stay until the next start.
            _logger.Detail("Package cache cleanup skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// UI（「アップデートを確認」メニュー）から手動実行する用。定期ループと同じ
    /// チェック＋フルパッケージのダウンロードだけを行い、適用の判断は
    /// ApplyRequested の購読側に任せる。失敗しても例外を外に出さない。
    /// </summary>
    public async Task CheckNowAsync()
    {
        try
        {
            await CheckAndDownloadAsync(_cts.Token).ConfigureAwait(false);
            if (PendingUpdate is null && State != AgentUpdateState.Inactive)
            {
                SetState(AgentUpdateState.Idle);
            }
        }
        catch (OperationCanceledException)
        {
            // 破棄されただけならここに来る。
        }
        catch (Exception ex)
        {
            _logger.Error("Manual update check failed.", ex);
        }
    }

    /// <summary>
    /// Only decides whether an apply may start. It returns false when no manager exists or nothing
    /// is pending; otherwise it returns the re-verification result, and a failed re-verification
    /// also discards the pending update.
    /// </summary>
    public bool TryBeginApply(string reason)
    {
        if (_manager is null || PendingUpdate is null)
        {
            return false;
        }
        return VerifyPendingBeforeApply(reason);
    }

    /// <summary>ダウンロード済みの更新があれば、適用して再起動する。</summary>
    public void ApplyAndRestart()
    {
        // The pending asset is read once into a local, so the version logged is the asset that
        // gets applied.
        VelopackAsset? pending = PendingUpdate;
        if (_manager is null || pending is null)
        {
            return;
        }
        if (!VerifyPendingBeforeApply("apply-and-restart"))
        {
            return;
        }
        _logger.Info($"Applying update and restarting. version={pending.Version}.");
        _manager.ApplyUpdatesAndRestart(pending);
    }

    /// <summary>
    /// 適用直前に、検証済みの状態とパッケージが一致しているかを再確認する。
    /// 一致しなければ適用待ちの更新を破棄して false を返す。
    /// </summary>
    private bool VerifyPendingBeforeApply(string reason)
    {
        // Updates downloaded through the unsigned source never set this flag, so they pass without
        // any file check.
        if (!_pendingRequiresVerification)
        {
            return true;
        }
        UpdateTrust.VerifiedPackage? verified = _pendingVerified;
        // Passes only when a record exists and the file on disk still matches it; a missing record
        // is treated like a mismatch.
        if (verified is not null && SignedVelopackSource.VerifyFileStillMatches(verified))
        {
            return true;
        }
        _logger.Error(
            $"UPDATE SECURITY: pending package failed pre-apply re-verification ({reason}); discarding. " +
            $"file={verified?.LocalPath ?? "(none)"}",
            new UpdateTrustException(
                UpdateTrustFailureKind.SecurityViolation,
                "pending package no longer matches its verified state",
                null));
        // All three pending fields are cleared together. With PendingUpdate null, the loop goes
        // back to checking the feed.
        PendingUpdate = null;
        _pendingVerified = null;
        _pendingRequiresVerification = false;
        SetState(AgentUpdateState.Idle);
        return false;
    }

    /// <summary>
    /// 未適用の更新が残っている場合、プロセス終了後に適用されるよう予約する。
    /// これがないと、ダウンロード・検証済みの更新が適用されずに残る。
    /// </summary>
    public void ApplyOnExitIfPending()
    {
        VelopackAsset? pending = PendingUpdate;
        if (_manager is null || pending is null)
        {
            return;
        }
        if (!VerifyPendingBeforeApply("apply-on-exit"))
        {
            return;
        }
        try
        {
            _logger.Info($"Scheduling update to be applied after exit. version={pending.Version}.");
            // The update runs silently and without a restart once this process has exited.
            // Scheduling errors are only logged, so shutdown continues.
            _manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false, restartArgs: null);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to schedule the update on exit.", ex);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _cts.Cancel();
        try
        {
            // Waits at most two seconds for the loop to notice cancellation; exceptions from Wait,
            // such as an AggregateException, are ignored.
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // 既に止まっていても構わない。
        }
        _cts.Dispose();
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(StartupDelay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // While an update is pending, the loop stops checking the feed and only re-tests
                // the guards, so it never downloads over a waiting update.
                if (PendingUpdate is null)
                {
                    await CheckAndDownloadAsync(cancellationToken).ConfigureAwait(false);
                }

                // 適用可能な更新が手元にあり、適用の条件を満たすなら、適用のトリガーを引く。
                // 実際に適用するか延期するかは購読側のディスパッチャの判断。
                if (PendingUpdate is not null)
                {
                    if (CanApplyNow(out string blockedReason))
                    {
                        _logger.Info("Update apply guards satisfied; requesting apply.");
                        // Raised again at every retry interval while the guards hold and the
                        // update stays pending, so a subscriber that defers keeps receiving
                        // requests.
                        ApplyRequested?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        _logger.Detail("Update is ready but not applied yet: " + blockedReason);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including errors rethrown by CheckAndDownloadAsync, is
                // logged, and the loop sleeps and tries again.
                _logger.Error("Update loop iteration failed; continuing.", ex);
            }

            try
            {
                await Task.Delay(
                    PendingUpdate is null ? CheckInterval : ApplyRetryInterval,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        // With auto update off, State becomes Inactive and nothing is downloaded. CanApplyNow
        // checks the same setting, so an update downloaded earlier is held as well.
        if (!_config.AutoUpdateEnabled)
        {
            SetState(AgentUpdateState.Inactive);
            _logger.Detail("Update check skipped because auto update is disabled.");
            return;
        }

        string? feedUrl = ResolveFeedUrl();
        if (feedUrl is null)
        {
            SetState(AgentUpdateState.Inactive);
            _logger.Detail("Update check skipped because serverBaseUrl is not configured.");
            return;
        }

        SetState(AgentUpdateState.Checking);

        // 埋め込みルートがあるビルドは、署名・マニフェスト検証を割り込ませた
        // ダウンロード経路に切り替える。検証された記録は SignedVelopackSource が持つ。
        SignedVelopackSource? signedSource = UpdateTrustBootstrap.TryCreateSource(feedUrl, _logger);
        // When TryCreateSource returns null, the plain web source is used; it downloads without
        // signature verification and leaves _pendingRequiresVerification false below.
        var manager = signedSource is not null
            ? new UpdateManager(
                signedSource,
                // 差分経路は検証の介在点を持たないため、常にフルパッケージを使わせる。
                new UpdateOptions { MaximumDeltasBeforeFallback = 0 },
                locator: null)
            : new UpdateManager(new SimpleWebSource(feedUrl, null, 30));
        if (signedSource is null)
        {
            _logger.Detail("Update signature verification is not active in this build (no embedded update root).");
        }
        _manager = manager;

        UpdateInfo? info;
        try
        {
            info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means the feed offered nothing newer than manager.CurrentVersion;
            // PendingUpdate keeps whatever value it had.
            if (info is null)
            {
                _logger.Detail($"No agent update available. feed={feedUrl}, current={manager.CurrentVersion}.");
                SetState(AgentUpdateState.Idle);
                return;
            }

            _logger.Info(
                $"Agent update found. current={manager.CurrentVersion}, " +
                $"target={info.TargetFullRelease.Version}, feed={feedUrl}.");

            SetState(AgentUpdateState.Downloading);
            await manager.DownloadUpdatesAsync(info, cancelToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (UpdateTrustException.FindIn(ex) is { } trust)
        {
            // 署名・マニフェスト検証つき経路のみ（ルートなしのビルドでは到達しない）。
            // 保留は情報ログに留め、それ以外は改ざん疑いとしてエラーに残す。
            if (trust.Kind == UpdateTrustFailureKind.Deferral)
            {
                _logger.Info("Update deferred: " + trust.Message);
            }
            else
            {
                _logger.Error("UPDATE SECURITY: " + trust.Message, trust);
            }
            // Trust failures end the check without rethrowing, so neither the loop nor
            // CheckNowAsync logs them a second time.
            SetState(AgentUpdateState.Idle);
            return;
        }
        catch
        {
            // An ordinary network or HTTP failure ends the check or download just the same; the
            // caller logs it.
            SetState(AgentUpdateState.Idle);
            // Rethrowing after resetting State lets LoopAsync or CheckNowAsync log the error; an
            // OperationCanceledException passes through the same way and ends the loop.
            throw;
        }

        if (signedSource is not null)
        {
            // The record is looked up by the file name of the target full release, which is the
            // same asset later stored in PendingUpdate.
            if (!signedSource.TryGetVerifiedPackage(info.TargetFullRelease.FileName, out UpdateTrust.VerifiedPackage? recorded))
            {
                // 検証記録が無ければ「検証済み」とは扱わない［Fail Closed］。
                _logger.Error(
                    "UPDATE SECURITY: downloaded package has no verification record; discarding. file=" +
                    info.TargetFullRelease.FileName,
                    new UpdateTrustException(
                        UpdateTrustFailureKind.SecurityViolation,
                        "verification record missing after download",
                        null));
                // Without a record PendingUpdate stays unset, so the download is never offered for
                // apply and the loop checks the feed again.
                SetState(AgentUpdateState.Idle);
                return;
            }
            _pendingVerified = recorded;
            _pendingRequiresVerification = true;
        }
        else
        {
            _pendingVerified = null;
            _pendingRequiresVerification = false;
        }

        // Set only after the verification fields have been filled, so an apply path that finds it
        // pending has matching verification state.
        PendingUpdate = info.TargetFullRelease;
        SetState(AgentUpdateState.ReadyToApply);
        _logger.Info($"Agent update downloaded and pending apply. version={info.TargetFullRelease.Version}.");
    }

    private string? ResolveFeedUrl()
    {
        return ResolveFeedUrl(_config.ServerBaseUrl);
    }

    /// <summary>
    /// 自己更新チェック先のURL。serverBaseUrl 直下の /agent/win/ を使う。
    /// 不正なURL、HTTP/HTTPS以外、またはループバック以外への http なら null。
    /// </summary>
    internal static string? ResolveFeedUrl(string? serverBaseUrl)
    {
        // Surrounding whitespace is trimmed before parsing; a relative, empty or non-HTTP(S) value
        // returns null.
        if (string.IsNullOrWhiteSpace(serverBaseUrl) ||
            !Uri.TryCreate(serverBaseUrl.Trim(), UriKind.Absolute, out Uri? baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        if (baseUri.Scheme == Uri.UriSchemeHttp && !baseUri.IsLoopback)
        {
            return null;
        }

        return new Uri(baseUri, "/agent/win/").ToString();
    }

    private bool CanApplyNow(out string blockedReason)
    {
        // The guards are tested in order, and the first one that fails supplies blockedReason,
        // which the loop logs as detail.
        if (!_config.AutoUpdateEnabled)
        {
            blockedReason = "auto update is disabled";
            return false;
        }
        // 「このエージェントで」ジョブが動作中かだけを見る。
        if (_isBusy())
        {
            blockedReason = "a HAMLOG job is being processed";
            return false;
        }
        if (OtherInstancesOfSameInstallRunning())
        {
            blockedReason = "another instance of the same installation is running";
            return false;
        }
        blockedReason = "";
        return true;
    }

    /// <summary>
    /// 同じ実行ファイルで動いている別プロセス（異常終了した旧インスタンス等）がいれば
    /// true。その状況で自動更新を強行しない。
    /// </summary>
    private static bool OtherInstancesOfSameInstallRunning()
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return false;
        }
        int myPid = Environment.ProcessId;
        // Candidates are first found by process name. Only those whose main module path equals
        // this executable, ignoring case, count as the same installation.
        System.Diagnostics.Process[] candidates = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(exePath));
        foreach (System.Diagnostics.Process process in candidates)
        {
            try
            {
                if (process.Id == myPid)
                {
                    continue;
                }
                if (string.Equals(
                        process.MainModule?.FileName,
                        exePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The loop ends here, so the candidates it has not reached are disposed too.
                    Array.ForEach(candidates, static candidate => candidate.Dispose());
                    return true;
                }
            }
            catch
            {
                // A process whose main module cannot be read, for example one that has exited or
                // cannot be accessed, is skipped and not counted.
                continue;
            }
            finally
            {
                process.Dispose();
            }
        }
        return false;
    }

    private void SetState(AgentUpdateState state)
    {
        // StateChanged fires only on a real transition, on the calling thread, so repeated Idle or
        // Inactive settings raise nothing.
        if (State == state)
        {
            return;
        }
        State = state;
        StateChanged?.Invoke(this, state);
    }
}
