namespace DalriRix.Agent;

/// <summary>
/// Lets through at most one toast per outage. The arming only clears when a reachable observation
/// arrives.
/// </summary>
internal sealed class SyncFailureNotificationGate
{
    private readonly TimeSpan _sustainedFailureGrace;
    private bool _notifiedForCurrentOutage;

    /// <summary>
    /// Example with a 5-minute grace: unreachable for 3 minutes gives false and 5 minutes gives
    /// true. Later calls then give false until ObserveServerReachability sees null.
    /// </summary>
    public SyncFailureNotificationGate(TimeSpan sustainedFailureGrace)
    {
        _sustainedFailureGrace = sustainedFailureGrace;
    }

    public void ObserveServerReachability(TimeSpan? serverUnreachableFor)
    {
        if (serverUnreachableFor is null)
        {
            // Reset here, not in ShouldNotifySyncFailure: a steady (not sustained) failing connection must never
            // notify and never arm the next outage either — it has to pass through a reachable
            // observation first.
            _notifiedForCurrentOutage = false;
        }
    }

    public bool ShouldNotifySyncFailure(TimeSpan? serverUnreachableFor)
    {
        if (serverUnreachableFor is null)
        {
            // Null means no outage is known, so every such failure is reported and the outage flag
            // is not touched.
            return true;
        }

        // One toast per confirmed outage. A DALRIRIX-reported error (ServerApiException, no
        // outage observed) never reaches here — it always surfaces immediately above, so real
        // config/protocol bugs are never suppressed.
        if (_notifiedForCurrentOutage)
        {
            return false;
        }

        // Also the virtual-only case (ApiOutbox disabled, so the reachability monitor never probes):
        // ServerUnreachableFor is the exception's own continuous failure window, so still show the
        // toast once it has lasted a sustained grace period instead of staying silent forever.
        if (serverUnreachableFor.Value >= _sustainedFailureGrace)
        {
            _notifiedForCurrentOutage = true;
            return true;
        }

        return false;
    }
}
