/*
 * Talks to another desktop application through user32 calls and WM_COPYDATA messages. It finds the
 * application's main window by class name. It collects trimmed text and screen rectangles from the
 * visible child controls of that window and of same-process top-level windows that look like forms
 * or logs. It sends a command value with an optional CP932-encoded, zero-terminated string. When a
 * response window is supplied, its handle travels as the sender, and replies are read through
 * ClearResponses and WaitForResponse; without one, sends still work but WaitForResponse returns
 * null. Each send blocks for up to five seconds.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DalriRix.Agent;

internal sealed class NativeHamlogCopyDataTransport : IHamlogCopyDataTransport
{
    /// <summary>
    /// Message id of WM_COPYDATA, whose lParam points at a COPYDATASTRUCT the receiver reads during
    /// the synchronous send.
    /// </summary>
    private const uint WmCopyData = 0x004A;
    /// <summary>
    /// SMTO_ABORTIFHUNG: SendMessageTimeout gives up at once instead of waiting when the receiving
    /// thread is judged hung.
    /// </summary>
    private const uint SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// Limit on encoded bytes including the trailing zero, checked only in SendString; SendCommand
    /// carries no payload and is not limited.
    /// </summary>
    private const int MaxPayloadBytes = 8192;

    /// <summary>
    /// When null, messages go out with a zero sender handle, and the response methods do nothing or
    /// return null.
    /// </summary>
    private readonly HamlogCopyDataResponseWindow? _responseWindow;
    /// <summary>
    /// Outgoing strings are encoded as CP932 multi-byte bytes instead of UTF-16.
    /// </summary>
    private readonly Encoding _cp932 = HamlogCopyDataClient.CreateCp932Encoding();

    public NativeHamlogCopyDataTransport(HamlogCopyDataResponseWindow? responseWindow = null)
    {
        _responseWindow = responseWindow;
    }

    public bool CanReceiveResponses => _responseWindow is not null;

    public IntPtr FindHamlogWindow()
    {
        // Matches on window class alone, because a null title matches any title; returns
        // IntPtr.Zero when no such top-level window exists.
        return FindWindow("TThwin", null);
    }

    public IReadOnlyList<HamlogWindowText> GetVisibleChildTexts(IntPtr hwnd)
    {
        // Texts from the main window come first, then those of each extra window in enumeration
        // order; duplicate texts are not removed.
        var texts = new List<HamlogWindowText>();
        foreach (var textSourceWindow in EnumerateTextSourceWindows(hwnd))
        {
            CollectVisibleChildTexts(textSourceWindow, texts);
        }
        return texts;
    }

    private static IReadOnlyList<IntPtr> EnumerateTextSourceWindows(IntPtr mainHwnd)
    {
        // The main handle is always included, even if the process lookup below fails.
        var windows = new List<IntPtr> { mainHwnd };
        GetWindowThreadProcessId(mainHwnd, out var mainProcessId);
        // A zero process id means the lookup failed, so the scan is skipped and only the main
        // handle is returned.
        if (mainProcessId == 0)
        {
            return windows;
        }

        // The callback always returns true, so every top-level window on the desktop is visited.
        EnumWindows((candidateHwnd, _) =>
        {
            if (candidateHwnd == mainHwnd || !IsWindowVisible(candidateHwnd))
            {
                return true;
            }

            GetWindowThreadProcessId(candidateHwnd, out var processId);
            if (processId != mainProcessId)
            {
                return true;
            }

            var className = GetWindowClassName(candidateHwnd);
            var title = GetWindowTitle(candidateHwnd);
            // A window qualifies by a class prefix or by a title starting with LOG- in ASCII or
            // full-width letters, ignoring case; for example, a title of "ＬＯＧ-2" passes the third
            // test.
            if (className.StartsWith("TForm_", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith("LOG-", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith("ＬＯＧ-", StringComparison.OrdinalIgnoreCase))
            {
                windows.Add(candidateHwnd);
            }

            return true;
        }, IntPtr.Zero);

        return windows;
    }

    private static void CollectVisibleChildTexts(IntPtr hwnd, List<HamlogWindowText> texts)
    {
        // EnumChildWindows also visits children of children, so controls nested inside panels are
        // collected too.
        EnumChildWindows(hwnd, (childHwnd, _) =>
        {
            if (!IsWindowVisible(childHwnd))
            {
                return true;
            }

            var length = GetWindowTextLength(childHwnd);
            // Controls that report no text are skipped before any buffer is allocated.
            if (length <= 0)
            {
                return true;
            }

            // The extra slot holds the terminator, because GetWindowText copies at most nMaxCount
            // minus one characters; a length of 5 gives a capacity of 6 and all 5 characters.
            var builder = new StringBuilder(length + 1);
            GetWindowText(childHwnd, builder, builder.Capacity);
            // Text that is only whitespace becomes empty after trimming and is dropped.
            var text = builder.ToString().Trim();
            if (text.Length == 0)
            {
                return true;
            }

            // The rectangle is in screen coordinates, so entries from different windows can be
            // compared by position.
            GetWindowRect(childHwnd, out var rect);
            texts.Add(new HamlogWindowText(text, rect.Left, rect.Top, rect.Right, rect.Bottom));
            return true;
        }, IntPtr.Zero);
    }

    private static string GetWindowClassName(IntPtr hwnd)
    {
        // 256 characters covers the longest allowed window class name.
        var builder = new StringBuilder(256);
        GetClassName(hwnd, builder, builder.Capacity);
        return builder.ToString();
    }

    private static string GetWindowTitle(IntPtr hwnd)
    {
        var length = GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return "";
        }

        var builder = new StringBuilder(length + 1);
        GetWindowText(hwnd, builder, builder.Capacity);
        return builder.ToString().Trim();
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect lpRect);

    public IntPtr SendString(IntPtr hwnd, int commandAndFlags, string text)
    {
        var bytes = _cp932.GetBytes(text);
        // The extra byte is the zero terminator: 8191 encoded bytes give 8192 and pass, while 8192
        // bytes would need 8193 and throw before any native memory is allocated.
        if (bytes.Length + 1 > MaxPayloadBytes)
        {
            throw new InvalidOperationException("WM_COPYDATA payload is too large.");
        }

        // The last byte stays zero, because new arrays are zero-filled, so the receiver sees a
        // C-style terminated string.
        var payload = new byte[bytes.Length + 1];
        Buffer.BlockCopy(bytes, 0, payload, 0, bytes.Length);
        return SendBytes(hwnd, commandAndFlags, payload);
    }

    public IntPtr SendCommand(IntPtr hwnd, int commandAndFlags)
    {
        // A null buffer produces cbData 0 and lpData zero, so only the command value in dwData is
        // sent.
        return SendBytes(hwnd, commandAndFlags, null);
    }

    public void ClearResponses()
    {
        _responseWindow?.Clear();
    }

    public string? WaitForResponse(TimeSpan timeout)
    {
        return _responseWindow?.WaitForResponse(timeout);
    }

    private IntPtr SendBytes(IntPtr hwnd, int commandAndFlags, byte[]? buffer)
    {
        // The bytes are copied into unmanaged memory because the struct carries a raw pointer; the
        // finally block frees it after the synchronous send returns or throws.
        var ptr = buffer is null ? IntPtr.Zero : Marshal.AllocHGlobal(buffer.Length);
        try
        {
            if (buffer is not null)
            {
                Marshal.Copy(buffer, 0, ptr, buffer.Length);
            }

            // dwData carries the command and flags unchanged, and cbData counts the terminator
            // byte.
            var copyData = new CopyDataStruct
            {
                DwData = (IntPtr)commandAndFlags,
                CbData = buffer?.Length ?? 0,
                LpData = buffer is null ? IntPtr.Zero : ptr
            };
            // For WM_COPYDATA, wParam is the sender's window handle, which lets the receiver
            // address replies to the response window.
            var from = _responseWindow?.Handle ?? IntPtr.Zero;

            // Waits at most 5000 ms; replyCode receives the value the receiver returned from its
            // handler.
            var result = SendMessageTimeout(hwnd, WmCopyData, from, ref copyData, SmtoAbortIfHung, 5000, out var replyCode);
            // A zero result covers both timeout and other failure, and both raise
            // TimeoutException; the buffer is still freed in finally.
            if (result == IntPtr.Zero)
            {
                throw new TimeoutException("WM_COPYDATA SendMessageTimeout failed or timed out.");
            }
            return replyCode;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint msg,
        IntPtr wParam,
        ref CopyDataStruct lParam,
        uint flags,
        uint timeout,
        out IntPtr result);

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order and sizes follow COPYDATASTRUCT (pointer-sized data, 32-bit count, pointer),
    /// using the default sequential layout for structs.
    /// </summary>
    private struct CopyDataStruct
    {
        public IntPtr DwData;
        public int CbData;
        public IntPtr LpData;
    }
}
