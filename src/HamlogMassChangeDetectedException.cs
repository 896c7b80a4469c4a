using System;

namespace DalriRix.Agent;

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
/// </summary>
internal sealed class HamlogMassChangeDetectedException : InvalidOperationException
{
    public int BaselineCount { get; }
    public int UpdatedCount { get; }
    public int MissingCount { get; }
}
