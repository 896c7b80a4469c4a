namespace DalriRix.Agent;

/// <summary>
/// Where each logbook keeps its state database and .hdb snapshots: the primary directly under the
/// config folder, every other logbook in bindings/&lt;id&gt; of its own.
/// </summary>
internal static class BindingRuntimePaths
{
    public static string StateDatabasePath(AgentConfig config, AgentBinding binding, bool isPrimary) =>
        Path.Combine(BindingDirectory(config, binding, isPrimary), "state.db");

    public static string SnapshotDirectory(AgentConfig config, AgentBinding binding, bool isPrimary) =>
        Path.Combine(BindingDirectory(config, binding, isPrimary), "snapshots");

    private static string BindingDirectory(AgentConfig config, AgentBinding binding, bool isPrimary)
    {
        if (isPrimary)
        {
            return config.ConfigDirectory;
        }

        // The agent id is the server's name for the logbook; the key name is there from pairing.
        var id = !string.IsNullOrWhiteSpace(binding.AgentId) ? binding.AgentId : binding.ResolveSigningKeyName();
        var safe = new string(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(config.ConfigDirectory, "bindings", safe);
    }
}
