// PLACEHOLDER (issue: server jobs). The worker calls RunServerJobsAsync once per cycle.
namespace DalriRix.Agent;

internal sealed partial class AgentWorker
{
    /// <summary>
    /// Leases and runs every job kind this binding may take (lookup-only: lookups only), reporting
    /// each result to the server.
    /// </summary>
    private Task RunServerJobsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
