/*
 * Uses a native window's handle to receive Windows session-end messages. WndProc passes each
 * message to ClassifySessionMessage. An allowed query registers a shutdown block reason and starts
 * a two-minute timer. A confirmed session end stops the timer, runs the shutdown callback once and
 * clears the reason afterwards. A cancelled end or an expired timer clears the reason and lets the
 * agent keep running.
 */
using System.Runtime.InteropServices;

namespace DalriRix.Agent;

sealed class AgentShutdownListenerWindow : NativeWindow, IDisposable
{
    /// <summary>
    /// If no WM_ENDSESSION follows a query within this time, the block reason is cleared.
    /// </summary>
    internal static readonly TimeSpan PendingSessionEndTimeout = TimeSpan.FromMinutes(2);

    const int WmQueryEndSession = 0x0011;
    const int WmEndSession = 0x0016;
    internal const long EndSessionCloseApp = 0x00000001L;

    private readonly Func<Task> _onShutdownRequested;
    private readonly AgentLogger _logger;
    private readonly System.Windows.Forms.Timer _pendingSessionEndTimer;
    /// <summary>
    /// This is an int so it can be used with Interlocked.Exchange. It is 0 until the first
    /// confirmed session end and 1 after that, so the callback runs at most once.
    /// </summary>
    private int _shutdownHandled;
    private bool _blockReasonActive;
    private bool _disposed;

    public AgentShutdownListenerWindow(Func<Task> onShutdownRequested, AgentLogger logger)
    {
        _onShutdownRequested = onShutdownRequested;
        _logger = logger;
        // A WinForms timer raises Tick through the creating thread's message loop, so the tick
        // handler does not run concurrently with WndProc. The interval is 120000 ms.
        _pendingSessionEndTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)PendingSessionEndTimeout.TotalMilliseconds
        };
        _pendingSessionEndTimer.Tick += OnPendingSessionEndTimeout;
        // The handle is created in the constructor, so messages can arrive as soon as construction
        // ends. No visible style is set, so the window is not shown.
        CreateHandle(new CreateParams { Caption = "dalririx-agent shutdown listener" });
    }

    /// <summary>
    /// Only the two session messages produce an action. Every other message maps to None and is
    /// passed to the default handler.
    /// </summary>
    internal static SessionEndAction ClassifySessionMessage(int msg, nint wParam, nint lParam)
    {
        if (msg == WmQueryEndSession)
        {
            // ENDSESSION_CLOSEAPP in lParam marks a request to close this application
            // (e.g. by an installer); decline it and keep running.
            if ((lParam.ToInt64() & EndSessionCloseApp) != 0)
            {
                return SessionEndAction.DeclineCloseApp;
            }
            return SessionEndAction.AllowAndReserve;
        }
        if (msg == WmEndSession)
        {
            // A zero wParam means the session is not ending after all; for example, wParam=1
            // yields Shutdown.
            return wParam == IntPtr.Zero ? SessionEndAction.Cancel : SessionEndAction.Shutdown;
        }
        return SessionEndAction.None;
    }

    protected override void WndProc(ref Message m)
    {
        var action = ClassifySessionMessage(m.Msg, m.WParam, m.LParam);
        switch (action)
        {
            case SessionEndAction.DeclineCloseApp:
                _logger.Info(
                    $"WM_QUERYENDSESSION received with ENDSESSION_CLOSEAPP (installer close request); declining and continuing. " +
                    $"lParam=0x{m.LParam.ToInt64():X}.");
                // Returning zero refuses the request.
                m.Result = IntPtr.Zero;
                break;
            case SessionEndAction.AllowAndReserve:
                _logger.Info($"WM_QUERYENDSESSION received. lParam=0x{m.LParam.ToInt64():X}.");
                // The block reason is registered before answering TRUE, so Windows can show it
                // while the shutdown proceeds.
                EnsureBlockReason();
                // A repeated query restarts the full two-minute wait.
                RestartPendingSessionEndTimer();
                m.Result = new IntPtr(1);
                break;
            case SessionEndAction.Shutdown:
                _logger.Info($"WM_ENDSESSION received. wParam={m.WParam}, lParam=0x{m.LParam.ToInt64():X}.");
                _pendingSessionEndTimer.Stop();
                // Exchange returns the previous value, so only the first confirmed end starts the
                // callback and later ones are only logged.
                if (Interlocked.Exchange(ref _shutdownHandled, 1) == 0)
                {
                    // The task is not awaited, and the block reason stays registered until
                    // RunShutdownAsync finishes.
                    _ = RunShutdownAsync();
                }
                m.Result = IntPtr.Zero;
                break;
            case SessionEndAction.Cancel:
                _logger.Info($"WM_ENDSESSION received. wParam={m.WParam}, lParam=0x{m.LParam.ToInt64():X}.");
                _pendingSessionEndTimer.Stop();
                // The timer is stopped first so that a pending tick cannot clear the block reason
                // a second time.
                ClearBlockReason();
                _logger.Info("Session end cancelled; agent continues running.");
                m.Result = IntPtr.Zero;
                break;
            default:
                base.WndProc(ref m);
                break;
        }
    }

    private void RestartPendingSessionEndTimer()
    {
        _pendingSessionEndTimer.Stop();
        _pendingSessionEndTimer.Start();
    }

    private void OnPendingSessionEndTimeout(object? sender, EventArgs e)
    {
        _pendingSessionEndTimer.Stop();
        _logger.Info("No WM_ENDSESSION followed WM_QUERYENDSESSION within timeout; clearing shutdown block reason and continuing.");
        ClearBlockReason();
    }

    private void EnsureBlockReason()
    {
        // The flag prevents registering twice, and after Dispose there is no handle to use. If the
        // native call fails, the flag stays false and the next query tries again.
        if (_blockReasonActive || _disposed)
        {
            return;
        }
        if (ShutdownBlockReasonCreate(Handle, "DalriRix: 同期処理を安全に終了しています..."))
        {
            _blockReasonActive = true;
        }
    }

    private void ClearBlockReason()
    {
        if (!_blockReasonActive || _disposed)
        {
            return;
        }
        ShutdownBlockReasonDestroy(Handle);
        // The flag is reset even if the destroy call reports failure.
        _blockReasonActive = false;
    }

    private async Task RunShutdownAsync()
    {
        try
        {
            // Exceptions are caught and logged here, because WndProc discards this task and would
            // otherwise leave them unobserved.
            await _onShutdownRequested();
        }
        catch (Exception exception)
        {
            _logger.Error("Graceful shutdown handling failed.", exception);
        }
        finally
        {
            // This runs after both success and failure. If Dispose has already run, _disposed
            // turns it into a no-op.
            ClearBlockReason();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the handle is destroyed, so later block-reason calls skip the
        // invalid handle.
        _disposed = true;
        _pendingSessionEndTimer.Dispose();
        DestroyHandle();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);
}
