/*
 * Choices for handling a session end, from no action to cancelling.
 */
namespace DalriRix.Agent
{
    internal enum SessionEndAction
    {
        None,
        AllowAndReserve,
        DeclineCloseApp,
        Shutdown,
        Cancel
    }
}
