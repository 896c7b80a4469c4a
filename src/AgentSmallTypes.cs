namespace DalriRix.Agent;

/// <summary>What the server answers to a pairing request.</summary>
internal sealed record AgentPairingResult(string AgentId, string ServerInstanceId, string SigningAlgorithm, string Role);

/// <summary>The four signature values that go out as request headers.</summary>
internal sealed record AgentSignatureHeaders(string Timestamp, string Nonce, string BodySha256, string Signature);

/// <summary>HAMLOG did not answer a WM_COPYDATA command in time.</summary>
internal sealed class HamlogResponseNotReceivedException(string message) : Exception(message);

/// <summary>HAMLOG's reply could not be decoded or had an unexpected form.</summary>
internal sealed class HamlogResponseDecodeException(string message) : Exception(message);

internal static class ServerEnvironment
{
    /// <summary>
    /// Tray icon file prefix: a server on this machine (development) gets its own icon set so it
    /// is not mistaken for the real service; everything else uses the default set.
    /// </summary>
    public static string TrayIconPrefix(string? serverBaseUrl)
    {
        if (Uri.TryCreate(serverBaseUrl ?? "", UriKind.Absolute, out var uri) && uri.IsLoopback)
        {
            return "dalririx-agent-dev-";
        }

        return "dalririx-agent-";
    }
}

internal static class FirstRunSetup
{
    /// <summary>Nothing is set up yet: no server URL and no Hamlog.hdb.</summary>
    public static bool IsSetupNeeded(AgentConfig config) =>
        string.IsNullOrWhiteSpace(config.ServerBaseUrl) && string.IsNullOrWhiteSpace(config.HamlogHdbPath);
}

internal static class AgentInstallIntegrity
{
    /// <summary>
    /// The version Velopack installed into this folder (its sq.version manifest), or null when
    /// the program is not installed.
    /// </summary>
    public static string? ReadInstalledVersion(string? directory)
    {
        var manifest = directory is null ? null : Path.Combine(directory, "sq.version");
        if (manifest is null || !File.Exists(manifest))
        {
            return null;
        }

        var version = System.Xml.Linq.XDocument.Load(manifest).Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "version")?.Value.Trim();
        return string.IsNullOrEmpty(version) ? null : version;
    }

    public static string? RunningVersion(System.Reflection.Assembly assembly)
    {
        var informational = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        return !string.IsNullOrWhiteSpace(informational) ? informational : assembly.GetName().Version?.ToString(3);
    }

    /// <summary>Null when the versions agree or either is unknown.</summary>
    public static string? DescribeMismatch(string? installedVersion, string? runningVersion)
    {
        if (string.IsNullOrWhiteSpace(installedVersion) || string.IsNullOrWhiteSpace(runningVersion))
        {
            return null;
        }

        // Build metadata after '+' is not part of the release version.
        static string Core(string version) => version.Split('+')[0].Trim();
        return string.Equals(Core(installedVersion!), Core(runningVersion!), StringComparison.OrdinalIgnoreCase)
            ? null
            : $"導入済みの版（v{Core(installedVersion!)}）と実行中の版（v{Core(runningVersion!)}）が食い違っています。";
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>What the .NET 6+ generator writes; by hand on net48.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
