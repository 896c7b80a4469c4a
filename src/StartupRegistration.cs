using Microsoft.Win32;

namespace DalriRix.Agent;

// User-scoped autostart for the agent via HKCU Run (per-user, no elevation). Only an
// installed (Velopack) instance manages this: DebugRunDirectory or a packaged run of the
// exe must not register a machine that has no update channel.
internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ValueName = "DalriRixAgent";

    /// <summary>
    /// Gates both Apply and IsEnabled. Outside an installed, non-isolated run, the toggle reads as
    /// off and changes nothing.
    /// </summary>
    public static bool CanManage => UpdateEnvironment.IsInstalled && !AgentEnvironment.IsIsolated;

    // Isolation must never register an autostart: it would point at a per-checkout store dir and
    // outlive every sandbox (and gate CanManage off, which would also delete the user's installed
    // autostart entry — exactly what sandboxing is supposed to leave untouched).
    public static bool IsEnabled()
    {
        if (!CanManage)
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // Any value under the name counts as enabled, even one pointing at a different exe
            // path.
            return key?.GetValue(ValueName) is not null;
        }
        catch
        {
            return false;
        }
    }

    public static void Apply(bool enabled)
    {
        if (!CanManage)
        {
            return;
        }

        if (enabled)
        {
            Enable();
        }
        else
        {
            Disable();
        }
    }

    public static void Enable()
    {
        var exePath = Environment.ProcessPath;
        // A null or empty ProcessPath leaves the registry untouched rather than writing an empty
        // command.
        if (!CanManage || string.IsNullOrEmpty(exePath))
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // Quoted so that an install path containing spaces runs as one command.
            key.SetValue(ValueName, $"\"{exePath}\"", RegistryValueKind.String);
        }
        catch
        {
            // The toggle still reports enabled; the next menu open re-reads actual state.
        }
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key or value is a no-op, so disabling twice is harmless.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Same as Enable: never let a registry hiccup propagate into tray handling.
        }
    }
}
