/*
 * Makes sure HAMLOG is running before a job: it returns early when HAMLOG already runs or
 * auto-start is off, finds the executable, launches it through the injected launcher, then polls
 * the running check and the responsiveness probe until both hold or LaunchTimeout passes. The
 * SemaphoreSlim lets one caller through at a time, so jobs arriving together queue, and once the
 * first has HAMLOG answering the rest get AlreadyRunning. The last launch time persists across
 * calls, and another launch within Cooldown of it is skipped whether or not that launch worked.
 */
using System.Diagnostics;

namespace DalriRix.Agent;

/// <summary>
/// Starts HAMLOG (without arguments, so it opens its last .hdb) before a lookup or write job when
/// AutoStartHamlogEnabled is on, and waits until it answers. One start at a time; after a launch
/// further launches wait out a cooldown so a HAMLOG that fails to come up is not started again
/// for every job.
/// </summary>
internal sealed class HamlogAutoStarter : IDisposable
{
    public const string DefaultExecutableName = "Hamlogw.exe";

    private readonly AgentConfig _config;
    private readonly Func<bool> _isRunning;
    private readonly IHamlogProcessLauncher _launcher;
    private readonly AgentLogger _logger;
    private readonly Func<CancellationToken, Task<bool>> _probeResponsiveAsync;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set just before the launch attempt, so a launch that throws also starts the cooldown.
    /// </summary>
    private DateTime? _lastLaunchUtc;

    public HamlogAutoStarter(
        AgentConfig config,
        Func<bool> isRunning,
        IHamlogProcessLauncher launcher,
        AgentLogger logger,
        Func<CancellationToken, Task<bool>> probeResponsiveAsync)
    {
        _config = config;
        _isRunning = isRunning;
        _launcher = launcher;
        _logger = logger;
        _probeResponsiveAsync = probeResponsiveAsync;
    }

    /// <summary>
    /// Timing, clock and file check are settable so the wait loop can run without real delays or
    /// files; by default 30 s at 500 ms polls allows about 60 checks.
    /// </summary>
    internal TimeSpan LaunchTimeout { get; set; } = TimeSpan.FromSeconds(30);
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);
    internal TimeSpan Cooldown { get; set; } = TimeSpan.FromMinutes(2);
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    internal Func<string, bool> FileExists { get; set; } = File.Exists;

    /// <summary>
    /// The configured HAMLOG executable, else Hamlogw.exe beside the primary Hamlog.hdb when it
    /// exists, else "".
    /// </summary>
    public static string ResolveExecutablePath(AgentConfig config, Func<string, bool> fileExists)
    {
        var configured = (config.HamlogExecutablePath ?? "").Trim();
        if (configured.Length > 0)
        {
            return configured;
        }

        var hdb = (config.PrimaryBinding.HamlogHdbPath ?? "").Trim();
        // Example: "C:\HAMLOG\Hamlog.hdb" gives "C:\HAMLOG\Hamlogw.exe"; a bare file name gives an
        // empty folder and so "".
        var folder = hdb.Length == 0 ? null : Path.GetDirectoryName(hdb);
        if (string.IsNullOrEmpty(folder))
        {
            return "";
        }

        var beside = Path.Combine(folder, DefaultExecutableName);
        return fileExists(beside) ? beside : "";
    }

    public async Task<HamlogAutoStartOutcome> EnsureRunningAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait throws here, before the try, so the finally never releases a gate it
        // did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_isRunning())
            {
                return HamlogAutoStartOutcome.AlreadyRunning;
            }

            if (!_config.AutoStartHamlogEnabled)
            {
                return HamlogAutoStartOutcome.Disabled;
            }

            var executable = ResolveExecutablePath(_config, FileExists);
            // A configured path is returned unchecked by ResolveExecutablePath, so its existence
            // is tested here.
            if (executable.Length == 0 || !FileExists(executable))
            {
                _logger.Info("HAMLOG auto-start skipped: no HAMLOG executable was found.");
                return HamlogAutoStartOutcome.NoExecutable;
            }

            // Example: last launch 10:00:00 with a 2 min cooldown; a call at 10:01:30 is skipped,
            // one at 10:02:00 launches again.
            if (_lastLaunchUtc is { } last && UtcNow() - last < Cooldown)
            {
                return HamlogAutoStartOutcome.CooldownSkipped;
            }

            _lastLaunchUtc = UtcNow();
            try
            {
                _launcher.Start(executable);
            }
            catch (Exception ex)
            {
                _logger.Error($"HAMLOG auto-start failed to launch {executable}.", ex);
                return HamlogAutoStartOutcome.LaunchError;
            }

            _logger.Info($"HAMLOG auto-start launched {executable}; waiting for it to answer.");
            var deadline = UtcNow() + LaunchTimeout;
            while (true)
            {
                // The probe runs only once the process is seen, and at least once before the
                // deadline is tested.
                if (_isRunning() && await _probeResponsiveAsync(cancellationToken).ConfigureAwait(false))
                {
                    _logger.Info("HAMLOG auto-start: HAMLOG is answering.");
                    return HamlogAutoStartOutcome.Started;
                }

                if (UtcNow() >= deadline)
                {
                    _logger.Info("HAMLOG auto-start timed out waiting for HAMLOG to answer.");
                    return HamlogAutoStartOutcome.LaunchTimedOut;
                }

                // Cancellation during the delay throws out of the method; the finally still
                // releases the gate.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}

internal sealed class NativeHamlogProcessLauncher : IHamlogProcessLauncher
{
    public void Start(string executablePath)
    {
        // The shell launches HAMLOG from its own folder, and the returned Process is disposed at
        // once, so the agent keeps no handle to it.
        Process.Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? "",
        })?.Dispose();
    }
}
