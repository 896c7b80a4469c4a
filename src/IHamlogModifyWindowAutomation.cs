/*
 * Drives Hamlog's modify window through window handles. It locates the window from the main
 * handle, reads and sets edit fields and clicks save. It then lists dialogs, clicks their buttons
 * by control id, checks whether a window is enabled and closes windows.
 */
using System.Collections.Generic;

namespace DalriRix.Agent
{
    internal interface IHamlogModifyWindowAutomation
    {
        nint FindVisibleModifyWindow(nint mainHwnd);
        IReadOnlyList<HamlogEditField> ReadEditFields(nint window);
        bool SetEditText(HamlogEditField field, string text);
        bool ClickSaveButton(nint modifyWindow);
        IReadOnlyList<HamlogDialogWindow> ListDialogs(nint mainHwnd);
        bool ClickDialogButton(nint dialog, int controlId);
        bool IsWindowEnabled(nint window);
        void CloseWindow(nint window);
    }
}
