/*
 * Signals that one scan of Hamlog.hdb saw too many known records updated or missing, and keeps the
 * three counts behind that message.
 */
using System;

namespace DalriRix.Agent;

internal sealed class HamlogMassChangeDetectedException : InvalidOperationException
{
    public HamlogMassChangeDetectedException(int baselineCount, int updatedCount, int missingCount)
        : base($"Hamlog.hdb changed too much for one scan: {updatedCount} of {baselineCount} known records updated, {missingCount} missing.")
    {
        BaselineCount = baselineCount;
        UpdatedCount = updatedCount;
        MissingCount = missingCount;
    }

    /// <summary>
    /// Read-only copies of the constructor arguments, so handlers can inspect them without parsing
    /// the message.
    /// </summary>
    public int BaselineCount { get; }
    public int UpdatedCount { get; }
    public int MissingCount { get; }
}
