/*
 * Immutable records holding copied lines, one edit field's handle, position and text, and a
 * dialog's handle, class, title, static texts and button IDs.
 */
using System.Collections.Generic;

namespace DalriRix.Agent;

internal sealed record HamlogCopyDataPayload(IReadOnlyList<string> Lines);

internal sealed record HamlogEditField(nint Hwnd, int Left, int Top, string Text);

internal sealed record HamlogDialogWindow(
    nint Hwnd,
    string ClassName,
    string Title,
    IReadOnlyList<string> StaticTexts,
    IReadOnlyList<int> ButtonIds);
