// PLACEHOLDER (issue: WSJT-X and JTAlert import). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed class WsjtUdpListener : IDisposable
{
    public WsjtUdpListener(AgentConfig config, LocalStateStore stateStore, AgentLogger logger, AgentBinding binding, Action onCandidate)
    {
    }

    public void Start()
    {
    }

    public void Restart()
    {
    }

    public void Dispose()
    {
    }
}
