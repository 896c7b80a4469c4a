/*
 * Drives HamlogAutoStarter.EnsureRunningAsync through each of its outcomes without a real process.
 * A fake launcher records the paths it is asked to start, a shared local flag answers the
 * is-running probe, and a fixed delegate says whether the started program answers. Create wires
 * these together so that a successful launch flips the flag. The tests vary enablement, executable
 * presence, launch failure and responsiveness to reach Started, AlreadyRunning, Disabled,
 * NoExecutable, LaunchError, LaunchTimedOut and CooldownSkipped.
 */
namespace DalriRix.Agent.Tests;

public sealed class HamlogAutoStarterTests
{
    /// <summary>
    /// Failure is checked before anything is recorded, so a failing launch leaves Started empty and
    /// never runs OnStart.
    /// </summary>
    private sealed class FakeLauncher : IHamlogProcessLauncher
    {
        public List<string> Started { get; } = new();
        public Action? OnStart { get; set; }
        public Exception? Failure { get; set; }

        public void Start(string executablePath)
        {
            if (Failure is not null)
            {
                throw Failure;
            }

            Started.Add(executablePath);
            OnStart?.Invoke();
        }
    }

    private static (HamlogAutoStarter Starter, FakeLauncher Launcher, Func<bool> SetRunning) Create(bool enabled = true, bool responsive = true)
    {
        // A fresh GUID folder gives each call its own config file.
        var config = AgentConfig.LoadOrCreate(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json"));
        config.AutoStartHamlogEnabled = enabled;
        config.HamlogHdbPath = Path.Combine("HAMLOG", "Hamlog.hdb");
        // OnStart, the running probe and the returned function all capture this one local, so
        // setting it in one place is seen by the others.
        var running = false;
        var launcher = new FakeLauncher();
        launcher.OnStart = () => running = true;
        // The last argument ignores its input and always returns the fixed responsive value.
        var starter = new HamlogAutoStarter(config, () => running, launcher, new AgentLogger(config), _ => Task.FromResult(responsive))
        {
            FileExists = path => path == Path.Combine("HAMLOG", HamlogAutoStarter.DefaultExecutableName),
            LaunchTimeout = TimeSpan.FromMilliseconds(200),
            PollInterval = TimeSpan.FromMilliseconds(10),
        };
        // The third element sets the shared flag to true and returns true.
        return (starter, launcher, () => running = true);
    }

    [Fact]
    public async Task StartsHamlogBesideThePrimaryHdbAndWaitsForItToAnswer()
    {
        var (starter, launcher, _) = Create();

        Assert.Equal(HamlogAutoStartOutcome.Started, await starter.EnsureRunningAsync(CancellationToken.None));
        // The launched path is the default executable name joined to the folder of the configured
        // HDB path.
        Assert.Equal(new[] { Path.Combine("HAMLOG", "Hamlogw.exe") }, launcher.Started);
        // The launch set the flag, so the second call sees a running program and launches nothing
        // more.
        Assert.Equal(HamlogAutoStartOutcome.AlreadyRunning, await starter.EnsureRunningAsync(CancellationToken.None));
    }

    [Fact]
    public async Task OutcomesWhenNothingCanOrMayBeStarted()
    {
        Assert.Equal(HamlogAutoStartOutcome.Disabled, await Create(enabled: false).Starter.EnsureRunningAsync(CancellationToken.None));

        var (noExe, _, _) = Create();
        noExe.FileExists = _ => false;
        Assert.Equal(HamlogAutoStartOutcome.NoExecutable, await noExe.EnsureRunningAsync(CancellationToken.None));

        var (failing, failingLauncher, _) = Create();
        failingLauncher.Failure = new InvalidOperationException("no such program");
        Assert.Equal(HamlogAutoStartOutcome.LaunchError, await failing.EnsureRunningAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AHamlogThatNeverAnswersTimesOutAndIsNotRelaunchedDuringTheCooldown()
    {
        var (starter, launcher, _) = Create(responsive: false);

        Assert.Equal(HamlogAutoStartOutcome.LaunchTimedOut, await starter.EnsureRunningAsync(CancellationToken.None));
        // The window appeared but never answered; a second job must not start another copy.
        launcher.OnStart = null;
        Assert.Equal(HamlogAutoStartOutcome.AlreadyRunning, await starter.EnsureRunningAsync(CancellationToken.None));

        var (cooling, coolingLauncher, _) = Create(responsive: false);
        coolingLauncher.OnStart = null;
        Assert.Equal(HamlogAutoStartOutcome.LaunchTimedOut, await cooling.EnsureRunningAsync(CancellationToken.None));
        // OnStart was cleared before the first call, so the flag never turns true. The second call
        // is refused by the cooldown instead of launching again, and Started holds the single
        // path.
        Assert.Equal(HamlogAutoStartOutcome.CooldownSkipped, await cooling.EnsureRunningAsync(CancellationToken.None));
        Assert.Single(coolingLauncher.Started);
    }
}
