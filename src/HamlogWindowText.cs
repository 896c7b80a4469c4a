namespace DalriRix.Agent;

/// <summary>
/// A Hamlogw.exe window's text and its bounds.
/// </summary>
internal sealed record HamlogWindowText(string Text, int Left, int Top, int Right, int Bottom);
