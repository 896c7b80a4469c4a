namespace DalriRix.Agent;

/// <summary>
/// DALRIRIX_STORE_DIR moves the whole store (config, state, keys' names, mutex) to a folder of
/// its own, so a sandbox instance never touches the installed agent's data.
/// </summary>
internal static class AgentEnvironment
{
    public const string StoreDirectoryVariable = "DALRIRIX_STORE_DIR";

    private static string? IsolatedStoreDirectory
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(StoreDirectoryVariable);
            return string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value.Trim());
        }
    }

    public static bool IsIsolated => IsolatedStoreDirectory is not null;

    /// <summary>Null unless isolated; then 8 hex digits derived from the store folder.</summary>
    public static string? IsolationSuffix => IsolatedStoreDirectory is { } folder
        ? AdifRecordParser.Sha256Hex(folder.TrimEnd('\\', '/').ToLowerInvariant())[..8]
        : null;

    public static string StoreDirectory => IsolatedStoreDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalriRix", "Agent");
}
