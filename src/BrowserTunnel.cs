// PLACEHOLDER (issue: browser tunnel). Compiles and lets the tray start.
namespace DalriRix.Agent;

internal sealed class BrowserTunnel : IDisposable
{
    public BrowserTunnel(AgentConfig config, AgentLogger logger)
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
