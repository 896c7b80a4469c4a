/*
 * Two role identifiers held as string constants: full and lookup-only.
 */
namespace DalriRix.Agent
{
    internal static class AgentRoles
    {
        public const string Full = "full";
        public const string LookupOnly = "lookup-only";
    }
}
