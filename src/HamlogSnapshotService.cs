// PLACEHOLDER (issue: HAMLOG .hdb sync). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed class HamlogSnapshotService
{
    public HamlogSnapshotService(AgentConfig config, AgentBinding binding, string snapshotDirectory)
    {
    }

    public Task<HamlogSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken) =>
        throw new NotImplementedException("HamlogSnapshotService waits for the HAMLOG sync issue.");
}
