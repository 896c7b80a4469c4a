using System.Runtime.InteropServices;
using System.Text;

namespace DalriRix.Agent;

/// <summary>
/// A hidden window whose handle goes out with each WM_COPYDATA command, so HAMLOG sends its reply
/// here. Replies are CP932 text; the latest one waits until WaitForResponse takes it.
/// </summary>
internal sealed class HamlogCopyDataResponseWindow : NativeWindow, IDisposable
{
    private const int WmCopyData = 0x004A;

    private readonly Encoding _cp932 = HamlogCopyDataClient.CreateCp932Encoding();
    private readonly object _gate = new();
    private readonly AutoResetEvent _received = new(false);
    private string? _response;
    private bool _disposed;

    public HamlogCopyDataResponseWindow()
    {
        CreateHandle(new CreateParams { Caption = "dalririx-agent hamlog response" });
    }

    public void Clear()
    {
        lock (_gate)
        {
            _response = null;
            _received.Reset();
        }
    }

    /// <summary>Returns null when no reply arrived within the timeout.</summary>
    public string? WaitForResponse(TimeSpan timeout)
    {
        if (!_received.WaitOne(timeout))
        {
            return null;
        }

        lock (_gate)
        {
            var response = _response;
            _response = null;
            return response;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmCopyData && m.LParam != IntPtr.Zero)
        {
            var data = Marshal.PtrToStructure<CopyDataStruct>(m.LParam);
            var bytes = new byte[Math.Max(0, data.CbData)];
            if (bytes.Length > 0 && data.LpData != IntPtr.Zero)
            {
                Marshal.Copy(data.LpData, bytes, 0, bytes.Length);
            }

            string text;
            try
            {
                text = _cp932.GetString(bytes).TrimEnd('\0');
            }
            catch (DecoderFallbackException)
            {
                // An undecodable reply is still a reply; the client reports it as unreadable.
                text = "";
            }

            lock (_gate)
            {
                _response = text;
                _received.Set();
            }

            m.Result = new IntPtr(1);
            return;
        }

        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DestroyHandle();
        _received.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct
    {
        public IntPtr DwData;
        public int CbData;
        public IntPtr LpData;
    }
}
