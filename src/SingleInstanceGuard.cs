using System.Threading;

namespace DalriRix.Agent;

/// <summary>
/// Holds the per-user agent mutex, plus the legacy-name mutex when one is given, for the life of
/// the process. TryAcquire returns null if either is already taken elsewhere.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly Mutex? _legacyMutex;
    private bool _ownsLegacyMutex;
    private bool _ownsMutex = true;

    private SingleInstanceGuard(Mutex mutex, Mutex? legacyMutex)
    {
        _mutex = mutex;
        _legacyMutex = legacyMutex;
        _ownsLegacyMutex = legacyMutex is not null;
    }

    // Isolation mode (issue #111) points DALRIRIX_STORE_DIR at a checkout-local directory
    // under artifacts/, so a sandbox instance must not fight the installed app for the per-user
    // mutex, and a sandboxed tool probing for a running agent must look at its own mutex.
    public static string DefaultMutexName
    {
        get
        {
            var suffix = AgentEnvironment.IsolationSuffix;
            return suffix is null
                ? $@"Local\DalriRix.Agent.{Environment.UserName}"
                : $@"Local\DalriRix.Agent.{Environment.UserName}.{suffix}";
        }
    }

    // Held in parallel with the new-namespace mutex (issue #115) so a not-yet-updated
    // HamlogTool.Agent.* binary sees this agent as already running and backs off instead
    // of also taking the .hdb lock.
    public static string LegacyMutexName
    {
        get
        {
            var suffix = AgentEnvironment.IsolationSuffix;
            return suffix is null
                ? $@"Local\HamlogTool.Agent.{Environment.UserName}"
                : $@"Local\HamlogTool.Agent.{Environment.UserName}.{suffix}";
        }
    }

    public static SingleInstanceGuard? TryAcquire() =>
        TryAcquire(
            DefaultMutexName,
            LegacyMutexName);

    internal static SingleInstanceGuard? TryAcquire(string mutexName) =>
        TryAcquire(mutexName, null);

    internal static SingleInstanceGuard? TryAcquire(string mutexName, string? legacyMutexName)
    {
        // initiallyOwned is true, so owned comes back false when another process already holds
        // this name. That is the "already running" signal.
        var mutex = new Mutex(true, mutexName, out var owned);
        try
        {
            if (!owned)
            {
                mutex.Dispose();
                return null;
            }

            if (legacyMutexName is null)
            {
                return new SingleInstanceGuard(mutex, null);
            }

            // Taken only after the primary mutex is held. On failure the primary is released
            // again, so a caller never ends up holding just one of the two.
            var legacyMutex = new Mutex(true, legacyMutexName, out var legacyOwned);
            try
            {
                if (!legacyOwned)
                {
                    legacyMutex.Dispose();
                    // Release before Dispose, or the other instance would later see an abandoned
                    // mutex rather than a free one.
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                    return null;
                }

                return new SingleInstanceGuard(mutex, legacyMutex);
            }
            catch
            {
                legacyMutex.Dispose();
                throw;
            }
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Mutex ownership is thread-affine, so Dispose must run on the thread that called TryAcquire.
    /// The flags make a second Dispose skip ReleaseMutex, which would throw once ownership is gone.
    /// </summary>
    public void Dispose()
    {
        if (_ownsLegacyMutex && _legacyMutex is not null)
        {
            _legacyMutex.ReleaseMutex();
            _ownsLegacyMutex = false;
        }

        _legacyMutex?.Dispose();

        if (_ownsMutex)
        {
            _mutex.ReleaseMutex();
            _ownsMutex = false;
        }

        _mutex.Dispose();
    }
}
