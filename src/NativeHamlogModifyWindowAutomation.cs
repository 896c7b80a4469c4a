/*
 * Drives an edit window of the same external application through window messages. It finds a
 * visible window with class TForm_A and a fixed title among the top-level windows owned by the
 * main window's process. It reads that window's visible TEdit controls in reading order, rewrites
 * their text with WM_SETTEXT and clicks the button captioned Save. It also reports other visible
 * windows of the process, with their Static texts and Button ids, so callers can spot a blocking
 * dialog and click a button or close a window. Text is read through WM_GETTEXT with a one-second
 * hang-aware timeout, and clicks and closes are posted, so they return before the target acts.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DalriRix.Agent;

internal sealed class NativeHamlogModifyWindowAutomation : IHamlogModifyWindowAutomation
{
    /// <summary>
    /// Compared ordinally with the text read by WM_GETTEXT, so it must match exactly, including the
    /// full-width ampersand.
    /// </summary>
    internal const string ModifyWindowTitle = "データの表示＆修正";

    // Resident HAMLOG windows that must NEVER be mistaken for a blocking modal dialog.
    private static readonly HashSet<string> ResidentClasses = new(StringComparer.Ordinal)
        { "TThwin", "TApplication", "TClockF", "TForm_A", "THintWindow" };

    private const uint WmGetText = 0x000D;
    private const uint WmSetText = 0x000C;
    private const uint WmClose = 0x0010;
    private const uint BmClick = 0x00F5;
    private const uint SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// Per-message wait for the text messages, so a hung target costs at most about one second per
    /// call.
    /// </summary>
    private const uint MessageTimeoutMs = 1000;

    /// <summary>
    /// Two imports of the same wide-character function: this one passes a writable StringBuilder
    /// for WM_GETTEXT, and the next passes a read-only string for WM_SETTEXT.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeoutText(IntPtr hWnd, uint msg, IntPtr wParam, StringBuilder lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeoutSetText(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// PostMessage only queues the message; true means it was queued, not that the target handled
    /// it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern int GetDlgCtrlID(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect lpRect);

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The class check comes before the title check, so the message-based title read only runs for
    /// TForm_A windows; the first match in enumeration order is returned, or zero if none matches.
    /// </summary>
    public IntPtr FindVisibleModifyWindow(IntPtr mainHwnd)
    {
        foreach (var hwnd in EnumerateProcessWindows(mainHwnd))
        {
            if (!IsWindowVisible(hwnd)) continue;
            if (!string.Equals(GetClassNameOf(hwnd), "TForm_A", StringComparison.Ordinal)) continue;
            if (!string.Equals(GetTextByMessage(hwnd), ModifyWindowTitle, StringComparison.Ordinal)) continue;
            return hwnd;
        }
        return IntPtr.Zero;
    }

    public IReadOnlyList<HamlogEditField> ReadEditFields(IntPtr window)
    {
        var edits = new List<HamlogEditField>();
        EnumChildWindows(window, (child, _) =>
        {
            if (!IsWindowVisible(child)) return true;
            if (!string.Equals(GetClassNameOf(child), "TEdit", StringComparison.Ordinal)) return true;
            GetWindowRect(child, out var rect);
            edits.Add(new HamlogEditField(child, rect.Left, rect.Top, GetTextByMessage(child)));
            return true;
        }, IntPtr.Zero);
        // Sorts by screen Top, then Left; edits at (left 100, top 50), (20, 50) and (20, 10) come
        // out as (20, 10), (20, 50), (100, 50). Only an exactly equal Top counts as the same row.
        return edits.OrderBy(edit => edit.Top).ThenBy(edit => edit.Left).ToList();
    }

    public bool SetEditText(HamlogEditField field, string text)
    {
        var result = SendMessageTimeoutSetText(
            field.Hwnd, WmSetText, IntPtr.Zero, text, SmtoAbortIfHung, MessageTimeoutMs, out var reply);
        // Success needs both a send that did not time out and a nonzero WM_SETTEXT reply.
        return result != IntPtr.Zero && reply != IntPtr.Zero;
    }

    public bool ClickSaveButton(IntPtr modifyWindow)
    {
        var target = IntPtr.Zero;
        EnumChildWindows(modifyWindow, (child, _) =>
        {
            // Once a match is found, later children are ignored, so the first Save button in
            // enumeration order is clicked.
            if (target != IntPtr.Zero) return true;
            if (!IsWindowVisible(child)) return true;
            if (!string.Equals(GetClassNameOf(child), "TButton", StringComparison.Ordinal)) return true;
            var caption = GetTextByMessage(child);
            if (IsSaveCaption(caption)) target = child;
            return true;
        }, IntPtr.Zero);

        return target != IntPtr.Zero && PostMessage(target, BmClick, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Removes '&amp;' mnemonic markers and surrounding whitespace, then compares ignoring case:
    /// "&amp;Save " matches, "Save As" does not, and null becomes "".
    /// </summary>
    private static bool IsSaveCaption(string text) =>
        string.Equals((text ?? "").Replace("&", "", StringComparison.Ordinal).Trim(), "Save", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<HamlogDialogWindow> ListDialogs(IntPtr mainHwnd)
    {
        var dialogs = new List<HamlogDialogWindow>();
        foreach (var hwnd in EnumerateProcessWindows(mainHwnd))
        {
            if (!IsWindowVisible(hwnd)) continue;
            var className = GetClassNameOf(hwnd);
            // Every other visible window of the process is reported, dialog or not; the caller
            // decides which ones block.
            if (ResidentClasses.Contains(className)) continue;

            var statics = new List<string>();
            var buttons = new List<int>();
            EnumChildWindows(hwnd, (child, _) =>
            {
                var childClass = GetClassNameOf(child);
                // Only the standard Static and Button classes are gathered here, so TButton
                // children are not listed.
                if (string.Equals(childClass, "Static", StringComparison.Ordinal))
                {
                    var text = GetTextByMessage(child);
                    if (text.Length > 0) statics.Add(text);
                }
                else if (string.Equals(childClass, "Button", StringComparison.Ordinal))
                {
                    // The control id is stored, and ClickDialogButton turns it back into a handle
                    // with GetDlgItem.
                    buttons.Add(GetDlgCtrlID(child));
                }
                return true;
            }, IntPtr.Zero);

            dialogs.Add(new HamlogDialogWindow(
                hwnd, className, GetTextByMessage(hwnd),
                statics, buttons));
        }
        return dialogs;
    }

    public bool ClickDialogButton(IntPtr dialog, int controlId)
    {
        var button = GetDlgItem(dialog, controlId);
        // Returns false when the dialog has no child with that id or the post fails.
        return button != IntPtr.Zero && PostMessage(button, BmClick, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Explicit implementation, so the interface member and the imported static function of the
    /// same name can coexist; it simply forwards the call.
    /// </summary>
    bool IHamlogModifyWindowAutomation.IsWindowEnabled(IntPtr window) => IsWindowEnabled(window);

    public void CloseWindow(IntPtr window)
    {
        // The PostMessage result is ignored, and the window closes asynchronously, if at all.
        PostMessage(window, WmClose, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Includes the main window and invisible windows; callers filter visibility themselves.
    /// </summary>
    private static List<IntPtr> EnumerateProcessWindows(IntPtr mainHwnd)
    {
        var windows = new List<IntPtr>();
        GetWindowThreadProcessId(mainHwnd, out var processId);
        // A zero process id means the lookup failed, so an empty list is returned.
        if (processId == 0) return windows;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var owner);
            if (owner == processId) windows.Add(hwnd);
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    private static string GetClassNameOf(IntPtr hwnd)
    {
        var builder = new StringBuilder(256);
        GetClassName(hwnd, builder, builder.Capacity);
        return builder.ToString();
    }

    private static string GetTextByMessage(IntPtr hwnd)
    {
        var buffer = new StringBuilder(1024);
        // wParam gives the buffer capacity in characters, so the target copies at most 1023
        // characters plus a terminator, and longer text is truncated.
        var result = SendMessageTimeoutText(hwnd, WmGetText, new IntPtr(buffer.Capacity), buffer, SmtoAbortIfHung, MessageTimeoutMs, out _);
        // On timeout or failure, an empty string is returned, which callers see as a non-matching
        // title or an empty field.
        return result != IntPtr.Zero ? buffer.ToString() : "";
    }
}
