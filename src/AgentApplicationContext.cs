/*
 * Runs the tray-resident agent as a WinForms application context. The constructor loads the config
 * and builds one worker stack per enabled logbook binding: a state store, server client, snapshot
 * service, importers and a UDP listener. It starts those stacks and shows a notify icon with a
 * context menu. Worker status events are posted to the captured UI synchronization context, where
 * the per-binding statuses drive balloons, the tooltip, the tray icon and the syncing animation.
 * Exit, Windows shutdown and update application all claim one `_exitRequested` flag, so only the
 * first of them stops the workers; an apply that does not restart the process clears the flag and
 * resumes the workers.
 */
using System.Diagnostics;
using System.Drawing;

namespace DalriRix.Agent;

/// <summary>
/// Owns every long-lived component while the message loop runs; Dispose tears them down, and
/// ExitThread ends the loop.
/// </summary>
internal sealed class AgentApplicationContext : ApplicationContext
{
    /// <summary>
    /// Bound passed to each worker's RequestGracefulStopAsync on exit and before an update is
    /// applied; all workers are asked at once through Task.WhenAll rather than one after another.
    /// </summary>
    private static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Given to each binding's SyncFailureNotificationGate, which ApplyWorkerStatus consults before
    /// showing a SyncFailure balloon.
    /// </summary>
    private static readonly TimeSpan SustainedServerFailureNotifyDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The "exiting" balloon appears only if the graceful stop is still running after this delay; a
    /// stop that finishes sooner cancels it.
    /// </summary>
    private static readonly TimeSpan ExitFeedbackDelay = TimeSpan.FromSeconds(1);
    // 更新適用の要求から、適用（再起動要求）が走ったか見届けるまでの猶予時間。
    private static readonly TimeSpan ApplyRestartGrace = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Single tray icon shared by all bindings; its Text is always cut to at most 63 characters
    /// before assignment.
    /// </summary>
    private readonly NotifyIcon _notifyIcon;

    // 動作中の各ログブック（主ログブック＋追加ログブック）。各々が独自の状態DB・スナップショット置き場・
    // サーバクライアント・同期ループ・UDP待受を持つ。
    private readonly List<RunningBinding> _runningBindings = new();

    // Hamlogw.exe 個別IPCの排他（全ログブック共通）。
    private readonly SemaphoreSlim _hamlogMessageLock = new(1, 1);

    // ログブック別の最新同期状態（トレイまとめ表示用）。
    private readonly Dictionary<AgentBinding, AgentStatus> _bindingStatuses = new();

    /// <summary>
    /// One config object shared by every binding; the dialogs mutate it in place and then call
    /// Save.
    /// </summary>
    private readonly AgentConfig _config;
    private readonly HamlogCopyDataClient _copyDataClient;
    private readonly HamlogAutoStarter _autoStarter;
    /// <summary>
    /// Not readonly because ReloadTrayIconsForEnvironment swaps in a new set and disposes the old
    /// one.
    /// </summary>
    private Dictionary<string, Icon> _trayIcons;
    /// <summary>
    /// Ordered animation frames; may be empty, in which case the static "syncing" icon is used
    /// instead.
    /// </summary>
    private List<Icon> _syncingFrames;
    /// <summary>
    /// WinForms timer, so AdvanceSyncingAnimation runs on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _syncingAnimationTimer;
    /// <summary>
    /// Every event handler that touches the menu or the tray posts through this context first.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    private readonly AgentLogger _logger;
    private readonly BrowserTunnel _browserTunnel;
    private readonly HamlogCopyDataResponseWindow _copyDataResponseWindow;
    private readonly AgentShutdownListenerWindow _shutdownListenerWindow;
    private readonly ServerClient _primaryServerClient;
    private readonly AgentWorker _primaryWorker;
    private readonly AgentUpdater _updater;
    /// <summary>
    /// Kept as a field so ApplyUpdateState can show, hide and relabel it after the menu is built.
    /// </summary>
    private readonly ToolStripMenuItem _applyUpdateMenuItem = new("今すぐ更新して再起動");
    /// <summary>
    /// Index into _syncingFrames; it is reset to 0 whenever the animation starts fresh or the icons
    /// are reloaded.
    /// </summary>
    private int _syncingFrameIndex;
    /// <summary>
    /// Flag set to 0 or 1 through Interlocked.Exchange; 1 means an exit or update apply has claimed
    /// shutdown, and any later claimant returns at once. Only ResumeWorkersAfterAbortedApply sets
    /// it back to 0.
    /// </summary>
    private int _exitRequested;
    /// <summary>
    /// Set first in Dispose; callbacks posted to the UI context check it so they do not touch the
    /// disposed notify icon or icons.
    /// </summary>
    private bool _disposed;

    public AgentApplicationContext()
    {
        // When no context is installed yet, a new WindowsFormsSynchronizationContext is created,
        // so Post always has a target.
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _config = AgentConfig.LoadOrCreateDefault();
        _logger = new AgentLogger(_config);
        _logger.Info("Application starting.");

        var credentialStore = new WindowsCredentialStore();

        _browserTunnel = new BrowserTunnel(_config, _logger);
        _copyDataResponseWindow = new HamlogCopyDataResponseWindow();
        // Windows shutdown uses the same graceful exit path as the tray menu, with reason
        // "windows-shutdown".
        _shutdownListenerWindow = new AgentShutdownListenerWindow(() => ExitGracefullyAsync("windows-shutdown"), _logger);
        _copyDataClient = new HamlogCopyDataClient(
            new NativeHamlogCopyDataTransport(_copyDataResponseWindow),
            new NativeHamlogModifyWindowAutomation());

        // A single auto-starter is shared by all bindings. Its responsiveness probe takes the same
        // `_hamlogMessageLock` that the workers receive.
        _autoStarter = new HamlogAutoStarter(
            _config,
            () => _copyDataClient.IsHamlogRunning(),
            new NativeHamlogProcessLauncher(),
            _logger,
            probeResponsiveAsync: async ct =>
            {
                // ペアリングの閲覧案内が Hamlogw.exe の取り合いに割り込まないよう、直列化してから照会する。
                await _hamlogMessageLock.WaitAsync(ct).ConfigureAwait(false);
                // The release sits in finally, so a throwing responsiveness check cannot leave the
                // shared lock held for the workers.
                try { return _copyDataClient.IsHamlogResponsive(); }
                finally { _hamlogMessageLock.Release(); }
            });

        // 追加ログブック構成（Config v2 の Bindings）。Enabled な binding だけ起動。
        var primaryBinding = _config.PrimaryBinding;
        // Only bindings marked Enabled get a running stack; disabled ones stay in the config
        // untouched.
        var toStart = _config.Bindings.Where(b => b.Enabled).ToList();
        // With nothing enabled, the primary binding is started anyway, so _runningBindings always
        // has at least one element and the [0] fallback below has something to return.
        if (toStart.Count == 0)
        {
            toStart.Add(primaryBinding);
        }

        foreach (var binding in toStart)
        {
            // A binding counts as primary only when it is the very same object as PrimaryBinding;
            // the flag selects the primary locations in BindingRuntimePaths.
            var isPrimary = ReferenceEquals(binding, primaryBinding);
            _runningBindings.Add(BuildRunningBinding(binding, isPrimary, credentialStore));
        }

        // 主ログブックのペアリング参加等は主ログブック（無ければ先頭）を使う。
        var primaryRun = _runningBindings.FirstOrDefault(run => ReferenceEquals(run.Binding, primaryBinding))
            ?? _runningBindings[0];
        // Pairing later refreshes this client's signer and calls NotifyRepaired on this worker;
        // other bindings are not touched.
        _primaryServerClient = primaryRun.ServerClient;
        _primaryWorker = primaryRun.Worker;

        // The updater's busy probe is true while any binding's worker reports IsProcessingJobs.
        _updater = new AgentUpdater(_config, _logger, isBusy: () => _runningBindings.Any(run => run.Worker.IsProcessingJobs));
        // Both updater handlers post to the UI context before touching the menu or the tray.
        _updater.StateChanged += (_, state) => _uiContext.Post(_ => ApplyUpdateState(state), null);
        // An automatic apply request takes the same path as the tray menu item, with reason
        // "auto", so both are serialized by TryBeginApply and the exit flag.
        _updater.ApplyRequested += (_, _) => _uiContext.Post(
            _ => RunUiAction("更新の適用", () => ApplyUpdateAndRestartAsync("auto")), null);

        // The icon file prefix is derived from the server URL, so each environment can have its
        // own icon set; pairing recomputes it.
        var iconPrefix = ServerEnvironment.TrayIconPrefix(_config.ServerBaseUrl);
        _trayIcons = LoadTrayIcons(iconPrefix);
        _syncingFrames = LoadSyncingFrames(iconPrefix);
        // 100 ms per frame; for example, eight frames loop every 0.8 s.
        _syncingAnimationTimer = new System.Windows.Forms.Timer
        {
            Interval = 100
        };
        _syncingAnimationTimer.Tick += (_, _) => AdvanceSyncingAnimation();

        _notifyIcon = new NotifyIcon
        {
            Icon = InitialTrayIcon(),
            Text = "DalriRix: starting",
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };

        // With a server URL configured, the animation starts at once to match the syncing icon
        // chosen by InitialTrayIcon.
        if (!string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            StartSyncingAnimation();
        }

        // Workers and listeners start only after the notify icon exists, because their status
        // callbacks end up writing to it.
        foreach (var run in _runningBindings)
        {
            run.Worker.Start();
            run.UdpListener.Start();
        }
        _browserTunnel.Start();
        _updater.Start();
        // Runs after the notify icon exists, because a version mismatch is shown as a balloon.
        ReportInstallIntegrity();

        // 初回セットアップ案内（サーバURL・ログブック未設定時）は最後に UI スレッドへ回す。
        if (FirstRunSetup.IsSetupNeeded(_config))
        {
            // Posted so the guide opens once the message loop is running, after this constructor
            // has returned.
            _uiContext.Post(_ => RunUiAction("初回セットアップ案内", () =>
            {
                ShowFirstRunSetup();
                return Task.CompletedTask;
            }), null);
        }
    }

    /// <summary>
    /// If the settings dialog is cancelled, the guide ends there. Otherwise pairing is offered when
    /// no server URL was entered, and a reminder balloon is shown if one is still missing.
    /// </summary>
    private void ShowFirstRunSetup()
    {
        _logger.Info("First-run setup guide shown (no server URL and no Hamlog.hdb configured).");
        // A cancelled settings dialog ends the guide with no pairing dialog and no balloon.
        if (!ShowSettingsCore(firstRunGuide: true))
        {
            return;
        }

        // 設定終了後もサーバURLが未設定なら、続けてペアリングを開く。
        if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            ShowPairing();
        }

        // Checked again because the pairing dialog may itself have been cancelled.
        if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            _notifyIcon.ShowBalloonTip(10_000, "DalriRix", "ペアリングは後からトレイアイコンの「サーバとペアリング...」でいつでもできます。", ToolTipIcon.Info);
        }
    }

    // サイレント更新で導入先のファイルが部分的に書き換わった取り違え（導入済みの版と実行中の版の食い違い）を
    // 検知して知らせる。
    private void ReportInstallIntegrity()
    {
        // The installed version is read from the folder of the running executable, not from
        // AppContext.BaseDirectory.
        var installedVersion = AgentInstallIntegrity.ReadInstalledVersion(Path.GetDirectoryName(Environment.ProcessPath));
        var runningVersion = AgentInstallIntegrity.RunningVersion(typeof(AgentApplicationContext).Assembly);
        var problem = AgentInstallIntegrity.DescribeMismatch(installedVersion, runningVersion);
        // A null description means nothing to report; the log line substitutes placeholders for
        // versions that could not be read.
        if (problem is null)
        {
            _logger.Info($"Install integrity checked. running={runningVersion ?? "(unknown)"}, installed={installedVersion ?? "(not installed)"}.");
            return;
        }

        _logger.Info($"INSTALL INTEGRITY: {problem} running={runningVersion}, installed={installedVersion}.");
        _notifyIcon.ShowBalloonTip(
            10_000,
            "DalriRix",
            problem + " 更新が正しく適用されない状態です。一度終了して起動し直してください。",
            ToolTipIcon.Warning);
    }

    /// <summary>
    /// Groups the components built for one binding. Dispose releases Worker and UdpListener; the
    /// binding field is the key into _bindingStatuses.
    /// </summary>
    private sealed class RunningBinding
    {
        public RunningBinding(AgentBinding binding, AgentWorker worker, ServerClient serverClient, WsjtUdpListener udpListener, SyncFailureNotificationGate failureGate)
        {
            Binding = binding;
            Worker = worker;
            ServerClient = serverClient;
            UdpListener = udpListener;
            FailureGate = failureGate;
        }

        public AgentBinding Binding { get; }
        public AgentWorker Worker { get; }
        public ServerClient ServerClient { get; }
        public WsjtUdpListener UdpListener { get; }
        public SyncFailureNotificationGate FailureGate { get; }
    }

    /// <summary>
    /// Builds one binding's stack with its own state database, snapshot folder and server client.
    /// The copy-data client, Hamlog message lock, auto-starter, logger and config are shared by
    /// every binding.
    /// </summary>
    private RunningBinding BuildRunningBinding(AgentBinding binding, bool isPrimary, ICredentialStore credentialStore)
    {
        var stateDatabasePath = BindingRuntimePaths.StateDatabasePath(_config, binding, isPrimary);
        var snapshotDirectory = BindingRuntimePaths.SnapshotDirectory(_config, binding, isPrimary);

        var stateStore = new LocalStateStore(stateDatabasePath);
        var serverClient = new ServerClient(_config, credentialStore, binding);
        var snapshotService = new HamlogSnapshotService(_config, binding, snapshotDirectory);
        var wsjtImporter = new WsjtLogImporter(_config, stateStore, _logger, binding);

        var worker = new AgentWorker(
            _config,
            snapshotService,
            new HdbReader(),
            stateStore,
            serverClient,
            wsjtImporter,
            _logger,
            _copyDataClient,
            binding,
            _hamlogMessageLock,
            _autoStarter,
            saveConfig: () => _config.Save(),
            folderScanner: new HqslFolderScanner(_config, stateStore, _logger, binding));

        // worker.SignalScan is passed as the callback, so the listener can prompt this binding's
        // worker to scan.
        var udp = new WsjtUdpListener(_config, stateStore, _logger, binding, worker.SignalScan);
        var failureGate = new SyncFailureNotificationGate(SustainedServerFailureNotifyDelay);
        var run = new RunningBinding(binding, worker, serverClient, udp, failureGate);

        // The lambda captures run so each status is tagged with its binding; it is subscribed
        // here, before Worker.Start is called in the constructor.
        worker.StatusChanged += (_, status) => OnWorkerStatus(run, status);
        return run;
    }

    /// <summary>
    /// `_disposed` is set before anything is released, so UI callbacks that were posted earlier
    /// return early. The timer stops before the frames are disposed, and the notify icon is hidden
    /// and disposed before the icons it may still display.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logger.Info("Application stopping.");
            _disposed = true;
            _syncingAnimationTimer.Stop();
            _syncingAnimationTimer.Dispose();
            foreach (var run in _runningBindings)
            {
                run.UdpListener.Dispose();
                run.Worker.Dispose();
            }
            _updater.Dispose();
            _autoStarter.Dispose();
            _hamlogMessageLock.Dispose();
            _browserTunnel.Dispose();
            _copyDataResponseWindow.Dispose();
            _shutdownListenerWindow.Dispose();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            foreach (var icon in _trayIcons.Values)
            {
                icon.Dispose();
            }
            foreach (var frame in _syncingFrames)
            {
                frame.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Built once in the constructor; the only item changed later is the update-apply entry.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("今すぐ同期", null, (_, _) => RunUiAction("今すぐ同期", RunAllOnceAsync));
        menu.Items.Add("設定...", null, (_, _) => ShowSettings());
        menu.Items.Add("サーバとペアリング...", null, (_, _) => ShowPairing());
        menu.Items.Add("ログブックを追加...", null, (_, _) => ShowAddBinding());
        menu.Items.Add("設定フォルダを開く", null, (_, _) => OpenFolder(_config.ConfigDirectory));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("更新を確認", null, (_, _) => RunUiAction("更新の確認", _updater.CheckNowAsync));
        // Hidden until ApplyUpdateState sees ReadyToApply.
        _applyUpdateMenuItem.Visible = false;
        _applyUpdateMenuItem.Click += (_, _) => RunUiAction("更新の適用", () => ApplyUpdateAndRestartAsync("tray-menu"));
        menu.Items.Add(_applyUpdateMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        // Goes through the graceful exit path, which waits for running jobs before ExitThread.
        menu.Items.Add("終了", null, (_, _) => RunUiAction("終了", () => ExitGracefullyAsync("tray-menu")));
        return menu;
    }

    // UI 操作の例外はここで捕捉し、ログとバルーン通知に留める。
    private void RunUiAction(string label, Func<Task> action) => _ = RunUiActionAsync(label, action);

    /// <summary>
    /// A cancellation is logged as info with no balloon; any other exception is logged and shown as
    /// an error balloon, unless the context is already disposed.
    /// </summary>
    private async Task RunUiActionAsync(string label, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            _logger.Info($"UI action was cancelled: {label}.");
        }
        catch (Exception ex)
        {
            _logger.Error($"UI action failed: {label}.", ex);
            // After Dispose the notify icon no longer exists, so only the log records the failure.
            if (!_disposed)
            {
                _notifyIcon.ShowBalloonTip(5_000, "DalriRix", $"{label}に失敗しました: {ex.Message}", ToolTipIcon.Error);
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. Any state other than ReadyToApply hides the apply item again. The
    /// balloon repeats each time ReadyToApply arrives with a pending update.
    /// </summary>
    private void ApplyUpdateState(AgentUpdateState state)
    {
        if (_disposed)
        {
            return;
        }

        var ready = state == AgentUpdateState.ReadyToApply;
        _applyUpdateMenuItem.Visible = ready;
        if (ready && _updater.PendingUpdate is { } pending)
        {
            // 適用は同期の切れ目で自動実施（AgentUpdater）。手動はトレイメニューの適用項目から。
            _applyUpdateMenuItem.Text = $"今すぐ更新して再起動（v{pending.Version}）";
            _notifyIcon.ShowBalloonTip(5_000, "DalriRix", $"新しい版 v{pending.Version} を取得しました。同期の切れ目に自動で適用します（今すぐ適用するにはトレイメニューから）。", ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// The order matters: the updater's own claim first, then the shared exit flag, then the worker
    /// stop, the apply, a grace wait, and finally a resume if the process is still alive.
    /// </summary>
    private async Task ApplyUpdateAndRestartAsync(string reason)
    {
        // 手動更新（トレイメニュー）は、自動更新の適用と入れ替わっていたら取り合わない
        // （先に走った側が終了を進めている）。
        if (!_updater.TryBeginApply(reason))
        {
            _logger.Info($"Update apply was called off before stopping the workers. reason={reason}.");
            return;
        }

        // If an exit has already claimed the flag, this apply stops here; that exit path calls
        // ApplyOnExitIfPending itself.
        if (Interlocked.Exchange(ref _exitRequested, 1) != 0)
        {
            return;
        }

        _logger.Info($"Applying agent update. reason={reason}.");
        _notifyIcon.ShowBalloonTip(3_000, "DalriRix", "更新を適用して再起動します...", ToolTipIcon.Info);

        // 稼働中の同期があれば終えるまで待つ。
        try
        {
            // Workers stop in parallel, each bounded by GracefulStopTimeout; a failure is logged,
            // and the apply still proceeds.
            await Task.WhenAll(_runningBindings.Select(run => run.Worker.RequestGracefulStopAsync(GracefulStopTimeout)));
        }
        catch (Exception ex)
        {
            _logger.Error("Graceful stop before applying the update failed; applying anyway.", ex);
        }

        // 本来は再起動要求でプロセスが終了するため、以後の処理は走らない。再起動が走らなかった場合に
        // 備えて止めたワーカーを動き続けさせる。
        try
        {
            _updater.ApplyAndRestart();
        }
        catch (Exception ex)
        {
            _logger.Error("Applying the agent update failed.", ex);
        }

        // If the process is still running after ApplyRestartGrace, the restart is taken not to
        // have happened.
        await Task.Delay(ApplyRestartGrace);
        ResumeWorkersAfterAbortedApply(reason);
    }

    /// <summary>
    /// Clears the flag only if it is still 1, and does nothing after Dispose, so an exit that
    /// followed the failed apply is not undone.
    /// </summary>
    private void ResumeWorkersAfterAbortedApply(string reason)
    {
        if (_disposed || Interlocked.Exchange(ref _exitRequested, 0) == 0)
        {
            return;
        }

        _logger.Info($"Update apply did not restart the process; resuming workers. reason={reason}.");
        foreach (var run in _runningBindings)
        {
            run.Worker.ResumeAfterAbortedStop();
        }

        _notifyIcon.ShowBalloonTip(5_000, "DalriRix", "更新を適用できなかったため、同期を再開しました。次回の確認でもう一度試します。", ToolTipIcon.Warning);
    }

    /// <summary>
    /// The first caller wins; a second exit request, for example the tray menu during Windows
    /// shutdown, returns immediately.
    /// </summary>
    private async Task ExitGracefullyAsync(string reason)
    {
        if (Interlocked.Exchange(ref _exitRequested, 1) != 0)
        {
            return;
        }

        _logger.Info($"Graceful exit requested. reason={reason}.");
        using var feedbackCts = new CancellationTokenSource();
        // Fire-and-forget balloon timer; the token is cancelled in finally, so a quick stop never
        // shows it.
        _ = ShowExitingBalloonAfterDelayAsync(feedbackCts.Token);
        try
        {
            // 各ログブックのジョブ実行中は止まらず完了を最大 GracefulStopTimeout 待つ。
            await Task.WhenAll(_runningBindings.Select(run => run.Worker.RequestGracefulStopAsync(GracefulStopTimeout)));
        }
        catch (Exception ex)
        {
            // A failed graceful stop does not block the exit; otherwise the exit flag stays set and
            // the agent could never be quit.
            _logger.Error("Graceful stop before exit failed; exiting anyway.", ex);
        }
        finally
        {
            // Cancelled on success and on failure alike, so the delayed balloon cannot appear
            // after the workers have stopped.
            feedbackCts.Cancel();
        }

        // ready なら終了時に適用する。
        _updater.ApplyOnExitIfPending();
        // Ends the message loop this context runs; it is reached even when the graceful stop
        // threw.
        ExitThread();
    }

    /// <summary>
    /// All bindings run at once; if any of them fails, the awaited WhenAll rethrows the first
    /// exception, and RunUiAction reports it.
    /// </summary>
    private async Task RunAllOnceAsync()
    {
        await Task.WhenAll(_runningBindings.Select(run => run.Worker.RunOnceFromUiAsync()));
    }

    /// <summary>
    /// Cancellation of the delay is the normal outcome and is swallowed silently.
    /// </summary>
    private async Task ShowExitingBalloonAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(ExitFeedbackDelay, token);
            if (!_disposed)
            {
                _notifyIcon.ShowBalloonTip(3_000, "DalriRix", "終了処理中です。同期処理の完了を待っています...", ToolTipIcon.Info);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Posting to the UI context keeps every tray and dictionary update on the UI thread.
    /// </summary>
    private void OnWorkerStatus(RunningBinding run, AgentStatus status)
    {
        // 遅れて届いたステータスは ApplyWorkerStatus 側の _disposed の検査により Dispose 済みを参照しない。
        _uiContext.Post(_ => ApplyWorkerStatus(run, status), null);
    }

    /// <summary>
    /// Records the status, updates the binding's failure gate, decides on a balloon, then refreshes
    /// the tray. A single running binding drives the tray directly; several bindings use the
    /// aggregate view.
    /// </summary>
    private void ApplyWorkerStatus(RunningBinding run, AgentStatus status)
    {
        if (_disposed)
        {
            return;
        }

        // Keyed by the binding object; only bindings that have reported at least once appear in
        // the aggregate.
        _bindingStatuses[run.Binding] = status;

        // サーバ未到達が一定時間続いた時だけ失敗通知を出す。
        var unreachableFor = run.ServerClient.ServerUnreachableFor;
        // The gate is fed on every status, not only on failures, so it sees recovery as well as
        // outage.
        run.FailureGate.ObserveServerReachability(unreachableFor);
        // Suppression applies only to SyncFailure; the gate decides from how long the server has
        // been unreachable.
        var suppressTransientFailure = status.NotificationKind == AgentNotificationKind.SyncFailure
            && !run.FailureGate.ShouldNotifySyncFailure(unreachableFor);

        if (ShouldShowNotification(status) && !suppressTransientFailure)
        {
            // Prefixes the logbook label only when several bindings run, so balloons can be told
            // apart.
            var text = _runningBindings.Count > 1 ? $"[{BindingLabel(run.Binding)}] {status.Message}" : status.Message;
            _notifyIcon.ShowBalloonTip(5_000, "DalriRix", text, NotificationIcon(status));
        }

        // Single-binding mode: the tooltip shows the raw status kind, with a lookup-only marker
        // when that applies.
        if (_runningBindings.Count == 1)
        {
            var single = run.Binding.IsLookupOnly ? $"DalriRix(参照専用): {status.Kind}" : $"DalriRix: {status.Kind}";
            // Cut to 63 characters with a range slice whenever it is longer.
            _notifyIcon.Text = single.Length <= 63 ? single : single[..63];
            UpdateTrayIcon(status);
            return;
        }

        ApplyAggregateTray();
    }

    /// <summary>
    /// The icon precedence is syncing animation, then the error icon if any binding needs
    /// attention, then offline without a server URL, otherwise normal.
    /// </summary>
    private void ApplyAggregateTray()
    {
        if (_disposed)
        {
            return;
        }

        var statuses = _bindingStatuses.Values;
        var anySyncing = statuses.Any(s => string.Equals(s.Kind, "syncing", StringComparison.OrdinalIgnoreCase));
        var anyNeedsAttention = statuses.Any(s => s.NotificationKind is AgentNotificationKind.SyncFailure or AgentNotificationKind.HamlogActionRequired
            || string.Equals(s.Kind, "warning", StringComparison.OrdinalIgnoreCase));

        if (anySyncing)
        {
            StartSyncingAnimation();
        }
        else
        {
            StopSyncingAnimation();
            _notifyIcon.Icon = anyNeedsAttention ? _trayIcons["error"] : string.IsNullOrWhiteSpace(_config.ServerBaseUrl) ? _trayIcons["offline"] : _trayIcons["normal"];
        }

        // The summary has its own precedence, attention over syncing over idle. For example, with
        // one binding syncing and one failed, the text reads "要確認あり" while the animation keeps
        // running.
        var summary = anyNeedsAttention ? "要確認あり" : anySyncing ? "同期中" : "待機中";
        var text = $"DalriRix: {_runningBindings.Count}ログブック / {summary}";
        _notifyIcon.Text = text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Uses the trimmed display name, else the AgentId, else a generic word, and prefixes
    /// lookup-only bindings.
    /// </summary>
    private static string BindingLabel(AgentBinding binding)
    {
        var name = !string.IsNullOrWhiteSpace(binding.DisplayName)
            ? binding.DisplayName.Trim()
            : string.IsNullOrWhiteSpace(binding.AgentId) ? "ログブック" : binding.AgentId;
        return binding.IsLookupOnly ? $"参照専用: {name}" : name;
    }

    /// <summary>
    /// The kinds listed follow their per-kind config toggle; any other kind is shown only when the
    /// status is marked important.
    /// </summary>
    private bool ShouldShowNotification(AgentStatus status)
    {
        return status.NotificationKind switch
        {
            AgentNotificationKind.HamlogWriteSuccess => _config.NotifyHamlogWriteSuccess,
            AgentNotificationKind.SyncFailure => _config.NotifySyncFailure,
            AgentNotificationKind.HamlogActionRequired => _config.NotifyHamlogActionRequired,
            AgentNotificationKind.AdifImported => _config.NotifyAdifImport,
            AgentNotificationKind.LotwUploaded => _config.NotifyLotwUpload,
            _ => status.IsImportant,
        };
    }

    private static ToolTipIcon NotificationIcon(AgentStatus status)
    {
        return status.NotificationKind switch
        {
            AgentNotificationKind.SyncFailure => ToolTipIcon.Error,
            AgentNotificationKind.HamlogActionRequired => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        };
    }

    /// <summary>
    /// Creates the folder first so Explorer opens an existing path.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Matches the constructor, which starts the animation exactly when a server URL is set.
    /// </summary>
    private Icon InitialTrayIcon()
    {
        if (!string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            return SyncingFrameOrFallback();
        }

        return _trayIcons["offline"];
    }

    /// <summary>
    /// Used only in single-binding mode; any status other than "syncing" stops the animation before
    /// setting a fixed icon.
    /// </summary>
    private void UpdateTrayIcon(AgentStatus status)
    {
        if (_disposed) return;

        if (string.Equals(status.Kind, "syncing", StringComparison.OrdinalIgnoreCase))
        {
            StartSyncingAnimation();
            return;
        }

        StopSyncingAnimation();
        _notifyIcon.Icon = TrayIconForStatus(status);
    }

    /// <summary>
    /// With no frames, the static syncing icon is shown and the timer never starts. A timer that is
    /// already running is left alone, so repeated syncing statuses do not restart at frame 0.
    /// </summary>
    private void StartSyncingAnimation()
    {
        if (_syncingFrames.Count == 0)
        {
            _notifyIcon.Icon = _trayIcons["syncing"];
            return;
        }

        if (!_syncingAnimationTimer.Enabled)
        {
            _syncingFrameIndex = 0;
            _notifyIcon.Icon = _syncingFrames[_syncingFrameIndex];
            _syncingAnimationTimer.Start();
        }
    }

    /// <summary>
    /// Stopping leaves the current frame displayed until the caller assigns a new icon.
    /// </summary>
    private void StopSyncingAnimation()
    {
        if (_syncingAnimationTimer.Enabled)
        {
            _syncingAnimationTimer.Stop();
        }
    }

    /// <summary>
    /// Wraps by modulo; with 4 frames, index 3 advances to 0.
    /// </summary>
    private void AdvanceSyncingAnimation()
    {
        if (_disposed || _syncingFrames.Count == 0)
        {
            return;
        }

        _syncingFrameIndex = (_syncingFrameIndex + 1) % _syncingFrames.Count;
        _notifyIcon.Icon = _syncingFrames[_syncingFrameIndex];
    }

    private Icon SyncingFrameOrFallback()
    {
        return _syncingFrames.Count > 0 ? _syncingFrames[0] : _trayIcons["syncing"];
    }

    /// <summary>
    /// "idle" maps to offline or normal depending on the server URL. For other kinds the
    /// notification kind decides, and a plain "warning" falls back to the offline icon.
    /// </summary>
    private Icon TrayIconForStatus(AgentStatus status)
    {
        if (string.Equals(status.Kind, "syncing", StringComparison.OrdinalIgnoreCase))
        {
            return _trayIcons["syncing"];
        }

        if (string.Equals(status.Kind, "idle", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(_config.ServerBaseUrl) ? _trayIcons["offline"] : _trayIcons["normal"];
        }

        return status.NotificationKind switch
        {
            AgentNotificationKind.SyncFailure => _trayIcons["error"],
            AgentNotificationKind.HamlogActionRequired => _trayIcons["error"],
            AgentNotificationKind.HamlogWriteSuccess => _trayIcons["normal"],
            _ => string.Equals(status.Kind, "warning", StringComparison.OrdinalIgnoreCase)
                ? _trayIcons["offline"]
                : _trayIcons["normal"],
        };
    }

    /// <summary>
    /// Each state tries the environment-specific file, then the default state file, then the
    /// generic agent icon. Keys are case-insensitive.
    /// </summary>
    private static Dictionary<string, Icon> LoadTrayIcons(string prefix)
    {
        var icons = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);
        icons["normal"] = LoadTrayIcon(
            $"{prefix}normal.ico",
            "dalririx-agent-normal.ico",
            "dalririx-agent.ico");
        icons["syncing"] = LoadTrayIcon(
            $"{prefix}syncing.ico",
            "dalririx-agent-syncing.ico",
            "dalririx-agent.ico");
        icons["offline"] = LoadTrayIcon(
            $"{prefix}offline.ico",
            "dalririx-agent-offline.ico",
            "dalririx-agent.ico");
        icons["error"] = LoadTrayIcon(
            $"{prefix}error.ico",
            "dalririx-agent-error.ico",
            "dalririx-agent.ico");
        return icons;
    }

    /// <summary>
    /// Falls back to the default frame set only when the environment prefix found none and is not
    /// already the default.
    /// </summary>
    private static List<Icon> LoadSyncingFrames(string prefix)
    {
        var frames = LoadSyncingFramesCore(prefix);
        if (frames.Count == 0 && !string.Equals(prefix, "dalririx-agent-", StringComparison.OrdinalIgnoreCase))
        {
            frames = LoadSyncingFramesCore("dalririx-agent-");
        }

        return frames;
    }

    private static List<Icon> LoadSyncingFramesCore(string prefix)
    {
        var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        if (!Directory.Exists(assets))
        {
            return new List<Icon>();
        }

        // The search pattern is re-checked on the file name itself, and the bare syncing.ico is
        // excluded. Frames are ordered by name, so "syncing-01" precedes "syncing-02", while
        // "syncing-10" would sort before "syncing-2".
        return Directory.EnumerateFiles(assets, $"{prefix}syncing-*.ico")
            .Where(path => !string.Equals(Path.GetFileName(path), $"{prefix}syncing.ico", StringComparison.OrdinalIgnoreCase))
            .Where(path => Path.GetFileName(path).StartsWith($"{prefix}syncing-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new Icon(path))
            .ToList();
    }

    /// <summary>
    /// The new icons are loaded and assigned before the old ones are disposed, so the notify icon
    /// never holds a disposed icon.
    /// </summary>
    private void ReloadTrayIconsForEnvironment()
    {
        var prefix = ServerEnvironment.TrayIconPrefix(_config.ServerBaseUrl);
        var oldIcons = _trayIcons;
        var oldFrames = _syncingFrames;
        _trayIcons = LoadTrayIcons(prefix);
        _syncingFrames = LoadSyncingFrames(prefix);
        _syncingFrameIndex = 0;
        // A running animation simply switches to the new first frame. Otherwise the aggregate view
        // recomputes the icon and tooltip, even with a single binding.
        if (_syncingAnimationTimer.Enabled)
        {
            _notifyIcon.Icon = SyncingFrameOrFallback();
        }
        else
        {
            ApplyAggregateTray();
        }

        foreach (var icon in oldIcons.Values)
        {
            icon.Dispose();
        }
        foreach (var frame in oldFrames)
        {
            frame.Dispose();
        }
    }

    /// <summary>
    /// The first existing file wins. The system fallback is cloned, so disposing every loaded icon
    /// never disposes the shared SystemIcons instance.
    /// </summary>
    private static Icon LoadTrayIcon(params string[] fileNames)
    {
        foreach (var fileName in fileNames)
        {
            var candidate = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (File.Exists(candidate))
            {
                return new Icon(candidate);
            }
        }

        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Only an OK result with a pairing result changes anything. The identity is written to the
    /// config and saved, and then the primary client, tunnel, worker and icon set are refreshed.
    /// </summary>
    private void ShowPairing()
    {
        using var form = new PairingForm(_config, false);
        if (form.ShowDialog() != DialogResult.OK || form.Result is null)
        {
            return;
        }

        _config.ServerBaseUrl = form.ServerUrl;
        _config.AgentId = form.Result.AgentId;
        _config.ServerInstanceId = form.Result.ServerInstanceId;
        _config.PrimaryBinding.Role = form.Result.Role;
        _config.PrimaryBinding.Normalize();
        // 参照専用としてペアリングした端末は、選択された Hamlogw.exe を主パスに採用する。
        if (form.LookupOnlyRequested && !string.IsNullOrWhiteSpace(form.HamlogExecutablePath))
        {
            _config.HamlogExecutablePath = form.HamlogExecutablePath;
        }
        _config.Save();
        // These refreshes run only after the config has been saved.
        _primaryServerClient.RefreshSigner();
        _browserTunnel.Restart();
        _primaryWorker.NotifyRepaired();
        ReloadTrayIconsForEnvironment();

        _logger.Info($"Agent paired. agentId={form.Result.AgentId}.");
        _notifyIcon.ShowBalloonTip(5_000, "DalriRix", _config.PrimaryBinding.IsLookupOnly
            ? $"参照専用エージェントとしてペアリングしました。agentId: {form.Result.AgentId}。ユーザーリスト照会だけを代行します。"
            : $"サーバとのペアリングが完了しました。agentId: {form.Result.AgentId}。以後の要求は端末署名で認証されます。", ToolTipIcon.Info);
    }

    private void ShowAddBinding()
    {
        // ペアリングしながら追加する。
        TryAddBindingViaPairing();
    }

    /// <summary>
    /// Returns the added binding or null; it serves both the tray menu and the settings dialog's
    /// callback. The binding is only appended to the config, not started.
    /// </summary>
    private AgentBinding? TryAddBindingViaPairing()
    {
        // 追加したログブックが属するサーバで参加申請する（＝ペアリング）。
        using var form = new PairingForm(_config, addBindingMode: true);
        if (form.ShowDialog() != DialogResult.OK || form.AddedBinding is null)
        {
            return null;
        }

        // Server URL and instance id are filled only when empty, so an existing primary pairing is
        // not overwritten.
        if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
        {
            _config.ServerBaseUrl = form.ServerUrl;
        }
        if (string.IsNullOrWhiteSpace(_config.ServerInstanceId) && form.Result is not null)
        {
            _config.ServerInstanceId = form.Result.ServerInstanceId;
        }
        // 参照専用のログブックを追加したとき、主パスが未設定なら選んだ Hamlogw.exe を主パスに採用する。
        if (form.AddedBinding.IsLookupOnly
            && string.IsNullOrWhiteSpace(_config.HamlogExecutablePath)
            && !string.IsNullOrWhiteSpace(form.HamlogExecutablePath))
        {
            _config.HamlogExecutablePath = form.HamlogExecutablePath;
        }
        // The new binding is only stored; no RunningBinding is built until the agent restarts.
        _config.Bindings.Add(form.AddedBinding);
        _config.Save();
        _logger.Info($"Logbook binding added. agentId={form.AddedBinding.AgentId}, displayName={form.AddedBinding.DisplayName}.");

        _notifyIcon.ShowBalloonTip(
            5_000,
            "DalriRix",
            $"ログブック「{BindingLabel(form.AddedBinding)}」を追加しました。エージェントを再起動すると、このログブックの同期を開始します。",
            ToolTipIcon.Info);
        return form.AddedBinding;
    }

    private void ShowSettings()
    {
        ShowSettingsCore(firstRunGuide: false);
    }

    // 戻り値: 設定を保存して閉じたら true。
    private bool ShowSettingsCore(bool firstRunGuide)
    {
        // The add-logbook callback saves the config by itself, even if this dialog is later
        // cancelled.
        using var form = new SettingsForm(_config, () => TryAddBindingViaPairing(), firstRunGuide);
        if (form.ShowDialog() != DialogResult.OK) return false;

        // The config is applied and saved before any signing key is deleted, so a throwing Save
        // leaves the removed bindings' keys in place.
        form.ApplyTo(_config);
        _config.Save();

        // 設定で取り除いたログブックの署名鍵は、保存後にここで削除する。
        foreach (var removed in form.RemovedBindings)
        {
            // Bindings without a key name are skipped; a deletion failure is logged, and the loop
            // goes on with the rest.
            if (!string.IsNullOrWhiteSpace(removed.SigningKeyName))
            {
                try
                {
                    AgentSigningKeyStore.DeleteKey(removed.SigningKeyName);
                    _logger.Info($"Binding removed and its signing key deleted. agentId={removed.AgentId}, keyName={removed.SigningKeyName}.");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete the signing key of a removed binding. keyName={removed.SigningKeyName}", ex);
                }
            }
        }

        _logger.Info("Settings saved.");
        _logger.Detail($"Detailed logging enabled={_config.DetailedLoggingEnabled}, logDirectory={_config.LogDirectory}.");
        // The UDP listeners and the tunnel restart immediately; workers keep running and pick up
        // changed settings on their next cycle, as the balloon says.
        foreach (var run in _runningBindings)
        {
            run.UdpListener.Restart();
        }
        _browserTunnel.Restart();
        _notifyIcon.ShowBalloonTip(3_000, "DalriRix", "設定を保存しました。次回の同期から反映します。UDP設定・ブラウザ用トンネル設定はすぐ反映します。バインディングの追加・有効化はエージェント再起動後に反映します。", ToolTipIcon.Info);
        return true;
    }
}
