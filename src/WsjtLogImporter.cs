// PLACEHOLDER (issue: WSJT-X and JTAlert import). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed class WsjtLogImporter
{
    public WsjtLogImporter(AgentConfig config, LocalStateStore stateStore, AgentLogger logger, AgentBinding binding)
    {
    }

    public Task<AdifImportSummary> ImportAsync(CancellationToken cancellationToken) =>
        throw new NotImplementedException("WsjtLogImporter waits for the WSJT-X import issue.");
}
