/*
 * Immutable records for a callsign lookup job, its reply, and the looked-up fields.
 */
namespace DalriRix.Agent;

internal sealed record HamlogUserlistLookupJob(string JobId, string LeaseToken, string Callsign);

/// <summary>
/// Result is nullable, so a reply may carry only Status and Message.
/// </summary>
internal sealed record HamlogUserlistLookupJobResult(string LeaseToken, string Status, string Message, HamlogUserlistLookupResult? Result);

internal sealed record HamlogUserlistLookupResult(string Callsign, string Code, string Grid, string Name, string Qth, string Remarks1, string Remarks2, string HamlogStatusText, string HqslStatus);
