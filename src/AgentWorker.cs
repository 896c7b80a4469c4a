// PLACEHOLDER (issue: HAMLOG .hdb sync and the worker loop). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed partial class AgentWorker : IDisposable
{
    private readonly AgentConfig _config;
    private readonly LocalStateStore _stateStore;
    private readonly ServerClient _serverClient;
    private readonly AgentLogger _logger;
    private readonly HamlogCopyDataClient _copyDataClient;
    private readonly AgentBinding _binding;
    private readonly SemaphoreSlim _hamlogMessageLock;
    private readonly HamlogAutoStarter _autoStarter;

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
        _stateStore = stateStore;
        _serverClient = serverClient;
        _logger = logger;
        _copyDataClient = copyDataClient;
        _binding = binding;
        _hamlogMessageLock = hamlogMessageLock;
        _autoStarter = autoStarter;
    }

    /// <summary>Raises StatusChanged (the tray shows it).</summary>
    private void ReportStatus(AgentStatus status) => StatusChanged?.Invoke(this, status);

    public event EventHandler<AgentStatus>? StatusChanged;

    public bool IsProcessingJobs => false;

    public void Start() => StatusChanged?.Invoke(this, AgentStatus.Idle("同期は未実装です。"));

    public void SignalScan()
    {
    }

    public Task RunOnceFromUiAsync() => Task.CompletedTask;

    public Task RequestGracefulStopAsync(TimeSpan timeout) => Task.CompletedTask;

    public void ResumeAfterAbortedStop()
    {
    }

    public void NotifyRepaired()
    {
    }

    public void Dispose()
    {
    }
}
