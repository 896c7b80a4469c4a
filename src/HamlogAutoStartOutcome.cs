/*
 * Results of an attempt to auto-start Hamlog: four skip reasons, a successful start and two
 * failure kinds.
 */
namespace DalriRix.Agent
{
    internal enum HamlogAutoStartOutcome
    {
        AlreadyRunning,
        Disabled,
        NoExecutable,
        CooldownSkipped,
        Started,
        LaunchTimedOut,
        LaunchError
    }
}
