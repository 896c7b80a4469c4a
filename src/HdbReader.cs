/*
 * Reads a dBASE-style HAMLOG.HDB file into HamlogRecord values. ReadHeader parses the 32-byte
 * fixed header and the field descriptors into an HdbHeader that holds each field's byte offset and
 * length. ReadRecords uses that header to cut each fixed-length record into raw byte arrays keyed
 * by upper-case field name, and CreateRecord decodes those bytes into text, dates, times and
 * flags. ReadFieldByteLengths reuses the same header to report the byte widths of known fields
 * under lowercase keys. Each public method opens its own stream, so the header and the records are
 * read through separate file handles.
 */
using System.Buffers.Binary;
using System.Text;
using System.Security.Cryptography;

namespace DalriRix.Agent;

internal sealed class HdbReader
{
    /// <summary>
    /// ComposeCall tests this bit of FLAG; when it is set, the affix goes before the base call, so
    /// base JA1ABC, affix W6 and flag 2 give "W6/JA1ABC".
    /// </summary>
    private const int FlagAffixPrefix = 1 << 1;
    /// <summary>
    /// With exception fallbacks, DecodeTrailingTrimmed throws on bytes that code page 932 cannot
    /// decode instead of substituting characters, so one malformed text field aborts the whole
    /// ReadRecords call.
    /// </summary>
    private readonly Encoding _cp932 = Encoding.GetEncoding(
        932,
        EncoderFallback.ExceptionFallback,
        DecoderFallback.ExceptionFallback);

    /// <summary>
    /// CreateRecord indexes every one of these fields by name. ReadRecords checks them first, so a
    /// missing field raises InvalidDataException naming all absent fields, not a
    /// KeyNotFoundException partway through the file.
    /// </summary>
    private static readonly string[] RequiredFields =
    [
        "CALLS", "IGN", "DATE", "TIME", "CODE", "GL", "QSL", "FLAG", "HIS", "MY",
        "FREQ", "MODE", "NAME", "QTH", "RMK1", "RMK2"
    ];

    /// <summary>
    /// Each output key lists the header fields whose widths are summed; "call" adds CALLS and IGN
    /// because the callsign is built from both.
    /// </summary>
    private static readonly (string Key, string[] Fields)[] FieldByteLengthMap =
    [
        ("call", ["CALLS", "IGN"]),
        ("code", ["CODE"]),
        ("grid", ["GL"]),
        ("qsl", ["QSL"]),
        ("rst_received", ["HIS"]),
        ("rst_sent", ["MY"]),
        ("frequency", ["FREQ"]),
        ("mode", ["MODE"]),
        ("name", ["NAME"]),
        ("qth", ["QTH"]),
        ("remarks1", ["RMK1"]),
        ("remarks2", ["RMK2"])
    ];

    public IReadOnlyList<HamlogRecord> ReadRecords(string path, bool includeDeleted = false)
    {
        var header = ReadHeader(path);
        // Names are compared ignoring case, so a descriptor named "calls" still satisfies the
        // check.
        var known = header.Fields.Select(static field => field.Name.ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = RequiredFields.Where(field => !known.Contains(field)).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException("Unsupported HAMLOG.HDB layout. Missing fields: " + string.Join(", ", missing));
        }

        var records = new List<HamlogRecord>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Records start at the header length declared in the fixed header, not where the
        // descriptor loop stopped reading.
        stream.Position = header.HeaderLength;
        for (long index = 0; index < header.RecordCount; index++)
        {
            // Record numbers in error messages and in HamlogRecord are one-based.
            var data = ReadExactly(stream, header.RecordLength, $"record {index + 1} is truncated");
            var deleted = data[0] == (byte)'*';
            if (deleted && !includeDeleted)
            {
                continue;
            }

            // Each value is a copy of the field's bytes at its computed offset; ToDictionary
            // throws if two descriptors share a name ignoring case.
            var raw = header.Fields.ToDictionary(
                static field => field.Name.ToUpperInvariant(),
                field => data.AsSpan(field.Offset, field.Length).ToArray(),
                StringComparer.OrdinalIgnoreCase);
            // The record count is a 32-bit unsigned value, but it is narrowed to int here.
            records.Add(CreateRecord((int)index + 1, deleted, data, raw));
        }

        return records;
    }

    public IReadOnlyDictionary<string, int> ReadFieldByteLengths(string path)
    {
        // Other processes may keep the file open for writing while the schema is read.
        var header = ReadHeader(path, FileShare.ReadWrite | FileShare.Delete);
        var lengthsByField = header.Fields.ToDictionary(
            static field => field.Name.ToUpperInvariant(),
            static field => field.Length,
            StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // A key whose fields are all absent from the header is left out of the result rather than
        // reported as zero.
        foreach (var (key, fieldNames) in FieldByteLengthMap)
        {
            var total = 0;
            var hasAny = false;
            foreach (var fieldName in fieldNames)
            {
                if (lengthsByField.TryGetValue(fieldName, out var length))
                {
                    total += length;
                    hasAny = true;
                }
            }
            if (hasAny && total > 0)
            {
                result[key] = total;
            }
        }

        return result;
    }

    internal HdbHeader ReadHeader(string path, FileShare share = FileShare.Read)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
        var fixedHeader = ReadExactly(stream, 32, "file is too small to be a HAMLOG.HDB file");
        // As in dBASE, bytes 4–7 hold the record count, 8–9 the header length and 10–11 the record
        // length, all little-endian.
        var recordCount = BinaryPrimitives.ReadUInt32LittleEndian(fixedHeader.AsSpan(4, 4));
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(8, 2));
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(10, 2));
        // 33 is 32 fixed bytes plus the terminator. A record length of 2 leaves room for the
        // deleted-flag byte and one field byte.
        if (headerLength < 33 || recordLength < 2)
        {
            throw new InvalidDataException("Invalid dBASE/HAMLOG header lengths.");
        }

        var fields = new List<HdbField>();
        // A dBASE record begins with a one-byte deleted flag, followed by typed fields.
        var offset = 1;
        // Descriptors are 32 bytes each until the 0x0D terminator; a header that ends before one
        // is found is rejected below. The terminator is a single byte, so it is read on its own
        // first: a file with no records may end right after it.
        while (stream.Position < headerLength)
        {
            var descriptor = new byte[32];
            descriptor[0] = ReadExactly(stream, 1, "field descriptor terminator was not found")[0];
            if (descriptor[0] == 0x0d)
            {
                return new HdbHeader(recordCount, headerLength, recordLength, fields);
            }

            ReadExactly(stream, 31, "field descriptor terminator was not found").CopyTo(descriptor, 1);

            // The name is the first 11 bytes up to the first NUL; if there is no NUL, all 11 bytes
            // are used.
            var nameLength = Array.IndexOf(descriptor, (byte)0, 0, 11);
            if (nameLength < 0)
            {
                nameLength = 11;
            }
            var name = Encoding.ASCII.GetString(descriptor, 0, nameLength);
            // Byte 16 is the field width, so a field holds at most 255 bytes. Offsets accumulate:
            // fields of width 6 and 4 get offsets 1 and 7.
            var length = descriptor[16];
            if (length == 0)
            {
                throw new InvalidDataException($"Field {name} has zero length.");
            }
            fields.Add(new HdbField(name, length, offset));
            offset += length;
        }

        throw new InvalidDataException("Field descriptor terminator was not found.");
    }

    private HamlogRecord CreateRecord(int recordNo, bool deleted, byte[] rawRecord, IReadOnlyDictionary<string, byte[]> raw)
    {
        var flag = DecodeFlag(raw["FLAG"]);
        var baseCall = DecodeText(raw["CALLS"]);
        var affix = DecodeText(raw["IGN"]);
        var callsign = ComposeCall(baseCall, affix, flag);
        var (time, timeIsUtc) = DecodeHamlogTime(raw["TIME"]);
        var date = DecodeHamlogDate(raw["DATE"]);
        var freq = DecodeText(raw["FREQ"]);
        var mode = DecodeText(raw["MODE"]).ToUpperInvariant();
        // The key joins five decoded values with '|', so it stays the same when other bytes
        // change, unlike the fingerprint, which hashes the whole raw record including the deleted
        // byte.
        var stableKey = string.Join("|", callsign, date, time, freq, mode);

        return new HamlogRecord(
            recordNo,
            deleted,
            Fingerprint(rawRecord),
            stableKey,
            callsign,
            date,
            time,
            timeIsUtc,
            DecodeText(raw["CODE"]),
            DecodeText(raw["GL"]),
            DecodePositionalText(raw["QSL"]),
            flag,
            DecodeText(raw["MY"]),
            DecodeText(raw["HIS"]),
            DecodeText(raw["FREQ"]),
            DecodeText(raw["MODE"]).ToUpperInvariant(),
            DecodeText(raw["NAME"]),
            DecodeText(raw["QTH"]),
            DecodeText(raw["RMK1"]),
            DecodeText(raw["RMK2"]));
    }

    private static string ComposeCall(string baseCall, string affix, int flag)
    {
        // When either part is empty, no slash is added: base "JA1ABC" with an empty affix gives
        // "JA1ABC".
        if (baseCall.Length == 0 || affix.Length == 0)
        {
            return baseCall + affix;
        }
        return (flag & FlagAffixPrefix) != 0 ? affix + "/" + baseCall : baseCall + "/" + affix;
    }

    /// <summary>
    /// Trailing NUL and space bytes are cut before decoding; Trim then also removes leading
    /// whitespace.
    /// </summary>
    private string DecodeText(byte[] value) => DecodeTrailingTrimmed(value).Trim();

    /// <summary>
    /// Leading spaces are kept, so a character's position within the QSL field is preserved.
    /// </summary>
    private string DecodePositionalText(byte[] value) => DecodeTrailingTrimmed(value).TrimEnd();

    private string DecodeTrailingTrimmed(byte[] value)
    {
        var length = value.Length;
        // Only trailing 0x00 and 0x20 bytes are stripped; other padding stays in the decoded text.
        while (length > 0 && (value[length - 1] == 0 || value[length - 1] == (byte)' '))
        {
            length -= 1;
        }

        return length == 0 ? "" : _cp932.GetString(value, 0, length);
    }

    private static string DecodeHamlogDate(byte[] value)
    {
        if (value.Length != 4)
        {
            return "";
        }

        // The first byte is the century and the second the year within it, so bytes 19 and 99 give
        // year 1999.
        var year = value[0] * 100 + value[1];
        if (year is < 1900 or > 2199)
        {
            return "";
        }
        if (value[2] is < 1 or > 12)
        {
            return "";
        }
        // The day is checked only against 1–31, whatever the month.
        if (value[3] is < 1 or > 31)
        {
            return "";
        }
        // The output is yyyyMMdd; any out-of-range part yields an empty string instead of
        // throwing.
        return $"{year:0000}{value[2]:00}{value[3]:00}";
    }

    private static (string Time, bool IsUtc) DecodeHamlogTime(byte[] value)
    {
        if (value.Length != 2)
        {
            return ("", false);
        }

        var hour = value[0];
        // The high bit of the minute byte marks a UTC time (HAMLOG's J/U letter) and is cleared
        // before range checks, so 0x9E reads as minute 30 with the UTC flag set.
        var minute = value[1] & 0x7f;
        var isUtc = (value[1] & 0x80) != 0;
        if (hour > 23 || minute > 59)
        {
            // An out-of-range time comes back empty but still reports the UTC bit.
            return ("", isUtc);
        }
        // Hour byte 9 with minute byte 0x9E gives ("0930", true).
        return ($"{hour:00}{minute:00}", isUtc);
    }

    private static int DecodeFlag(byte[] value)
    {
        // A two-byte FLAG is read as a little-endian binary integer. Other widths are parsed as
        // ASCII digits, and 0 is returned when parsing fails.
        if (value.Length == 2)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(value);
        }

        var text = Encoding.ASCII.GetString(value).Trim();
        return int.TryParse(text, out var parsed) ? parsed : 0;
    }

    private static byte[] ReadExactly(Stream stream, int length, string errorMessage)
    {
        // Read may return fewer bytes than requested, so the loop repeats until the buffer is
        // full. A zero-byte read means end of stream and is treated as truncation.
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var read = stream.Read(buffer, offset, length - offset);
            if (read == 0)
            {
                throw new EndOfStreamException(errorMessage);
            }
            offset += read;
        }
        return buffer;
    }

    private static string Fingerprint(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
