/*
 * Picks which source describes a QSO and copies its identity and ADIF fields into one resolution,
 * labelled with its source and confirmation status. A log record wins over a UDP candidate when
 * both are given.
 */
namespace DalriRix.Agent;

internal static class AdifCandidateResolver
{
    public static AdifCandidateResolution Resolve(WsjtLogRecord? logRecord, WsjtUdpCandidate? udpCandidate)
    {
        if (logRecord is not null)
        {
            return new AdifCandidateResolution("adif-log", "confirmed", logRecord.IdempotencyKey, logRecord.Call, logRecord.QsoDate, logRecord.TimeOn, logRecord.Band, logRecord.Frequency, logRecord.Mode, logRecord.Submode, logRecord.StationCallsign, logRecord.Fields);
        }

        if (udpCandidate is not null)
        {
            return new AdifCandidateResolution("udp", "pending-log-confirmation", udpCandidate.IdempotencyKey, udpCandidate.Call, udpCandidate.QsoDate, udpCandidate.TimeOn, udpCandidate.Band, udpCandidate.Frequency, udpCandidate.Mode, udpCandidate.Submode, udpCandidate.StationCallsign, udpCandidate.Fields);
        }

        // Reached only when both arguments are null.
        throw new ArgumentException("At least one ADIF candidate is required.");
    }
}
