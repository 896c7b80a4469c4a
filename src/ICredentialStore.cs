/*
 * Reads a stored secret by target name; the nullable return lets a lookup yield null.
 */
namespace DalriRix.Agent
{
    internal interface ICredentialStore
    {
        string? ReadSecret(string targetName);
    }
}
