/*
 * Update process states, from Inactive (the default) through checking and downloading to ready to
 * apply.
 */
namespace DalriRix.Agent
{
    internal enum AgentUpdateState
    {
        Inactive,
        Idle,
        Checking,
        Downloading,
        ReadyToApply
    }
}
