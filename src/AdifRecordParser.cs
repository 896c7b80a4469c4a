/*
 * Turns one ADIF record's text into a WSJT log record or a UDP candidate. Both factories trim the
 * text, parse its tags into a field map and build the shared hash, idempotency key and main QSO
 * fields through one helper. The record hash is taken over the text with CRLF turned into LF, so
 * line endings do not change it. The idempotency key joins the station, call, date, time, band,
 * frequency, mode and submode. A log record and a UDP candidate for the same QSO therefore get
 * equal keys.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalriRix.Agent;

internal static class AdifRecordParser
{
    public static WsjtLogRecord CreateWsjtLogRecord(long sourceOffset, int sourceLength, string recordText)
    {
        var normalized = recordText.Trim();
        var fields = ParseFields(normalized);
        var common = CreateCommonFields(normalized, fields);
        return new WsjtLogRecord(sourceOffset, sourceLength, normalized, common.RecordHash, common.IdempotencyKey, common.Call, common.QsoDate, common.TimeOn, common.Band, common.Frequency, common.Mode, common.Submode, common.StationCallsign, fields);
    }

    public static WsjtUdpCandidate CreateWsjtUdpCandidate(string messageId, string sourceEndpoint, DateTimeOffset receivedAtUtc, string recordText)
    {
        var normalized = recordText.Trim();
        var fields = ParseFields(normalized);
        var common = CreateCommonFields(normalized, fields);
        return new WsjtUdpCandidate(messageId, sourceEndpoint, receivedAtUtc, normalized, common.RecordHash, common.IdempotencyKey, common.Call, common.QsoDate, common.TimeOn, common.Band, common.Frequency, common.Mode, common.Submode, common.StationCallsign, fields);
    }

    public static IReadOnlyDictionary<string, string> ParseFields(string recordText)
    {
        // Names are stored upper-cased and looked up case-insensitively, so a later duplicate tag
        // overwrites an earlier one.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        while (index < recordText.Length)
        {
            var start = recordText.IndexOf('<', index);
            if (start < 0)
            {
                break;
            }

            var end = recordText.IndexOf('>', start + 1);
            if (end < 0)
            {
                break;
            }

            // For "<CALL:4>K1AB" the tag is "CALL:4", which gives the name "CALL" and a length of
            // 4, so the value read is "K1AB".
            var tag = recordText[(start + 1)..end].Trim();
            // End-of-record and end-of-header markers carry no value and are stepped over.
            if (tag.Equals("EOR", StringComparison.OrdinalIgnoreCase) || tag.Equals("EOH", StringComparison.OrdinalIgnoreCase))
            {
                index = end + 1;
                continue;
            }

            var parts = tag.Split(':');
            // Tags with no length, a non-numeric length or a negative length are skipped. Any
            // third part, such as a type letter, is ignored.
            if (parts.Length < 2 || !int.TryParse(parts[1], out var length) || length < 0)
            {
                index = end + 1;
                continue;
            }

            var valueStart = end + 1;
            // A value that would run past the text ends parsing, and the fields found so far are
            // kept.
            if (valueStart + length > recordText.Length)
            {
                break;
            }

            fields[parts[0].Trim().ToUpperInvariant()] = recordText.Substring(valueStart, length);
            // Scanning resumes right after the value, so text between fields is ignored.
            index = valueStart + length;
        }

        return fields;
    }

    public static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static CommonAdifFields CreateCommonFields(string recordText, IReadOnlyDictionary<string, string> fields)
    {
        var recordHash = Sha256Hex(NormalizeRecord(recordText));
        var call = Get(fields, "CALL");
        var qsoDate = Get(fields, "QSO_DATE");
        var timeOn = Get(fields, "TIME_ON");
        var band = Get(fields, "BAND");
        var frequency = Get(fields, "FREQ");
        var mode = Get(fields, "MODE");
        var submode = Get(fields, "SUBMODE");
        var station = Get(fields, "STATION_CALLSIGN");
        // The same "adif-log" prefix is used for both sources, so matching fields give matching
        // keys.
        var key = string.Join("|", ["adif-log", station, call, qsoDate, timeOn, band, frequency, mode, submode]);
        // This is true only when every joined field is empty. The key is then only the prefix and
        // pipes, so the record hash is used instead, which keeps empty records from sharing one
        // key.
        if (key.Replace("|", "", StringComparison.Ordinal).Length == "adif-log".Length)
        {
            key = recordHash;
        }

        return new CommonAdifFields(recordHash, key, call, qsoDate, timeOn, band, frequency, mode, submode, station);
    }

    private static string NormalizeRecord(string recordText)
    {
        return recordText.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    private static string Get(IReadOnlyDictionary<string, string> fields, string key)
    {
        // A missing field becomes an empty string, never null.
        return fields.TryGetValue(key, out var value) ? value : "";
    }

    private sealed record CommonAdifFields(string RecordHash, string IdempotencyKey, string Call, string QsoDate, string TimeOn, string Band, string Frequency, string Mode, string Submode, string StationCallsign);
}
