/*
 * Launches a process from the given executable path.
 */
namespace DalriRix.Agent
{
    internal interface IHamlogProcessLauncher
    {
        void Start(string executablePath);
    }
}
