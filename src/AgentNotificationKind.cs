/*
 * Notification kinds the agent can raise; None is the zero default value.
 */
namespace DalriRix.Agent
{
    internal enum AgentNotificationKind
    {
        None,
        HamlogWriteSuccess,
        SyncFailure,
        HamlogActionRequired,
        AdifImported,
        LotwUploaded,
    }
}
