// PLACEHOLDER (issue: HAMLOG .hdb sync and the worker loop). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed class AgentWorker : IDisposable
{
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
    }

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
