/*
 * Handle-based messaging channel to Hamlog. It finds the Hamlog window and sends it strings or
 * commands, then clears and awaits text responses when CanReceiveResponses allows. It can also
 * read the window's visible child texts.
 */
using System;
using System.Collections.Generic;

namespace DalriRix.Agent
{
    internal interface IHamlogCopyDataTransport
    {
        bool CanReceiveResponses { get; }
        nint FindHamlogWindow();
        nint SendString(nint hwnd, int commandAndFlags, string text);
        nint SendCommand(nint hwnd, int commandAndFlags);
        void ClearResponses();
        string? WaitForResponse(TimeSpan timeout);
        IReadOnlyList<HamlogWindowText> GetVisibleChildTexts(nint hwnd);
    }
}
