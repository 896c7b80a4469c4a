/*
 * Drives a running Turbo HAMLOG instance over WM_COPYDATA through an injected transport: it enters
 * and saves new QSOs, modifies existing records through HAMLOG's modify window, and looks up the
 * userlist entry for a call sign. For write and modify jobs, field values arrive in payload order
 * and are normalized, checked as CP932 and fitted to byte limits. They are then sent in the
 * command order of InputFieldCommandMap and read back through query commands to confirm what
 * HAMLOG holds. Each query clears the transport's pending responses before sending and waits up to
 * ResponseTimeout for the reply. Results carry the list of stages reached, and a result is Unknown
 * rather than Failed once Save or Yes has been sent.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DalriRix.Agent;

internal sealed class HamlogCopyDataClient
{
    /// <summary>
    /// Upper bound for each query round trip in QueryText and QueryRecord; the modify flow's window
    /// and dialog waits use ModifyTimings instead.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Built once per process; its exception fallbacks make every encode of an unrepresentable
    /// character throw, which ValidateHamlogFieldsAreCp932 relies on and which WriteQso,
    /// ModifyRecord and LookupUserlist catch as EncoderFallbackException.
    /// </summary>
    private static readonly System.Text.Encoding Cp932 = CreateCp932Encoding();
    /// <summary>
    /// Names of the 14 fields in payload order, the order in which write and modify jobs carry
    /// them; index i here is the PayloadIndex used throughout, so index 7 is rst_sent and index 9
    /// is mode.
    /// </summary>
    private static readonly string[] PayloadFieldNames =
    [
        "call", "date", "time", "code", "grid", "qsl", "rst_received", "rst_sent",
        "frequency", "mode", "name", "qth", "remarks1", "remarks2",
    ];

    // Maximum length, in bytes (Shift_JIS / CP932), that Turbo HAMLOG can store
    // in each QSO input field. HAMLOG truncates anything longer when it writes
    // the record, so the agent shortens values to these limits up front.
    private static readonly Dictionary<string, int> HamlogFieldByteLimits = new(StringComparer.Ordinal)
    {
        ["call"] = 20,
        ["code"] = 6,
        ["grid"] = 6,
        ["qsl"] = 3,
        ["rst_received"] = 12,
        ["rst_sent"] = 12,
        ["frequency"] = 16,
        ["mode"] = 16,
        ["name"] = 64,
        ["qth"] = 128,
        ["remarks1"] = 254,
        ["remarks2"] = 254,
    };

    /// <summary>
    /// Position in this array is the command order used for HAMLOG's input fields and for the
    /// readbacks of commands 115 and 119; each entry pairs the command that sets a field with the
    /// payload index its value comes from. Example: position 3 sends command 4 with payload index 7
    /// (rst_sent), and position 7 sends command 8 with payload index 3 (code). The CommandOrder
    /// constants, PersistentRecordIdentityFields and the userlist indices all count positions in
    /// this array.
    /// </summary>
    private static readonly HamlogInputField[] InputFieldCommandMap =
    [
        new(CommandInputCall, 0),
        new(2, 1),
        new(3, 2),
        new(4, 7),
        new(5, 6),
        new(6, 8),
        new(7, 9),
        new(8, 3),
        new(9, 4),
        new(CommandInputQsl, 5),
        new(11, 10),
        new(12, 11),
        new(13, 12),
        new(14, 13),
    ];

    /// <summary>
    /// Accepts 00:00 to 23:59 with an optional uppercase J or U; it is applied after normalization,
    /// so a four-digit "1458" has already become "14:58J" or "14:58U" by the time
    /// ValidateModifyDateTime checks it.
    /// </summary>
    private static readonly Regex ModifyTimeRegex = new(
        @"^([01]\d|2[0-3]):[0-5]\d[JU]?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Pause between userlist lookup attempts after an input readback did not arrive.
    /// </summary>
    private static readonly TimeSpan UserlistLookupRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Command-order positions and names of the fields that identify a saved record;
    /// TryVerifyPersistentRecord compares only these plus any HTID tag, so values HAMLOG fills into
    /// other fields after Save do not fail verification.
    /// </summary>
    private static readonly (int FieldIndex, string FieldName)[] PersistentRecordIdentityFields =
    [
        (0, "call"),
        (1, "date"),
        (2, "time"),
        (5, "frequency"),
        (6, "mode"),
    ];

    /// <summary>
    /// Matches a bracketed HTID tag made of uppercase letters and the digits 2 to 7;
    /// FitRemarks2WithTag keeps it whole and TryVerifyPersistentRecord looks for it in the saved
    /// remarks2.
    /// </summary>
    private static readonly Regex HtidTagRegex = new(@"\[HTID:[A-Z2-7]+\]", RegexOptions.Compiled);

    // HAMLOG may fill these itself after the call entry, so an empty sent
    // value that comes back filled is not a write failure.
    private static readonly HashSet<string> HamlogAutoPopulatedFields = new(StringComparer.Ordinal)
    {
        "code", "grid", "qsl", "name", "qth", "remarks1", "remarks2",
    };

    /// <summary>
    /// The RST names that TryRecoverRstReadback resends as a pair and accepts as the only remaining
    /// mismatches.
    /// </summary>
    private static readonly HashSet<string> RstFieldNames = new(StringComparer.Ordinal)
    {
        "rst_sent", "rst_received",
    };

    /// <summary>
    /// Carries every WM_COPYDATA command and query; its CanReceiveResponses flag decides whether
    /// any readback is possible at all.
    /// </summary>
    private readonly IHamlogCopyDataTransport _transport;
    /// <summary>
    /// When null, ModifyRecord returns Unsupported before it touches HAMLOG; no other path uses it.
    /// </summary>
    private readonly IHamlogModifyWindowAutomation? _modifyAutomation;

    /// <summary>
    /// Takes the record number as its string argument; ModifyRecord then waits for the modify
    /// window of that record to appear.
    /// </summary>
    private const int CommandShowModifyWindow = 20; // flags=0
    /// <summary>
    /// Takes the block built by BuildModifyBlock and fills the already open modify window with the
    /// target values.
    /// </summary>
    private const int CommandSendToModifyWindow = 21;

    /// <summary>
    /// Bit in the flag line that follows the fields in a command 119 readback; when it is set,
    /// ModifyRecord keeps HAMLOG's own code for the record instead of the job's.
    /// </summary>
    private const int HamlogFlagDx = 0x08;
    /// <summary>
    /// Field count of every write job, modify job, record readback and modify window; WriteQso
    /// rejects payloads that do not yield exactly this many values.
    /// </summary>
    private const int ModifyFieldCount = 14;

    // Button IDs of the modify confirmation dialog.
    private const int DialogIdYes = 6;
    private const int DialogIdNo = 7;
    /// <summary>
    /// Cancel is the button pressed when a check before Yes fails and during cleanup after an
    /// exception.
    /// </summary>
    private const int DialogIdCancel = 2;

    /// <summary>
    /// IsModifyConfirmDialog requires this exact title and body text, after trimming, before it
    /// treats a dialog as the one to answer with Yes.
    /// </summary>
    internal const string ModifyConfirmTitle = "データの修正";
    internal const string ModifyConfirmText = "QSOデータを修正してよろしいですか？";

    // Command-order indices used by ModifyRecord.
    private const int CommandOrderCall = 0;
    /// <summary>
    /// Position of the code field in command order; ModifyRecord uses it for the DX rule and the
    /// userlist lookup for the code value.
    /// </summary>
    private const int CommandOrderCode = 7;

    /// <summary>
    /// Total attempts for a userlist lookup, including the first one.
    /// </summary>
    private const int UserlistLookupMaxAttempts = 3;
    /// <summary>
    /// Clears HAMLOG's input window; sent before a QSO or a lookup call is entered and,
    /// best-effort, after a write fails before Save.
    /// </summary>
    private const int CommandClearInput = 16;
    private const int CommandInputCall = 1;
    private const int CommandInputQsl = 10;
    /// <summary>
    /// Sent after the call is entered in a lookup; the userlist values are then polled through
    /// command 115.
    /// </summary>
    private const int CommandDuplicateCheck = 17;
    private const int CommandSave = 18;
    /// <summary>
    /// Query whose reply lists the input window's fields, one per line after a leading empty line,
    /// in command order.
    /// </summary>
    private const int CommandReadAllFields = 115;
    /// <summary>
    /// Query whose reply holds the record count and the open database path, parsed by
    /// ParseDatabaseInfo.
    /// </summary>
    private const int CommandReadDatabaseInfo = 116;
    /// <summary>
    /// Query taking a record number string; its reply holds that number, the 14 fields in command
    /// order and optionally a flag line.
    /// </summary>
    private const int CommandReadRecordByNumber = 119;
    /// <summary>
    /// Flags sit above the low 16 bits, which hold the command, so they are ORed into it;
    /// BaseCommand strips them for error messages.
    /// </summary>
    private const int ThwEnter = 0x10000;
    private const int ThwSaveBoxOn = 0x40000;
    private const int ThwSaveBoxOff = 0x80000;
    /// <summary>
    /// Payload-order indices used by normalization; they must agree with PayloadFieldNames.
    /// </summary>
    private const int PayloadIndexCall = 0;
    private const int PayloadIndexTime = 2;
    private const int PayloadIndexRstReceived = 6;
    private const int PayloadIndexRstSent = 7;
    private const int PayloadIndexMode = 9;

    /// <summary>
    /// Production constructor; it wires the native transport and the native modify-window
    /// automation, so ModifyRecord is available.
    /// </summary>
    public HamlogCopyDataClient()
        : this(new NativeHamlogCopyDataTransport(null), new NativeHamlogModifyWindowAutomation())
    {
    }

    /// <summary>
    /// Timeouts and the poll interval of the modify flow; WaitUntil and WaitForValue read it on
    /// every use, so it can be replaced before a call.
    /// </summary>
    internal HamlogModifyTimings ModifyTimings { get; set; } = HamlogModifyTimings.Default;

    /// <summary>
    /// Lets callers supply both dependencies; leaving modifyAutomation null makes ModifyRecord
    /// report Unsupported.
    /// </summary>
    internal HamlogCopyDataClient(IHamlogCopyDataTransport transport, IHamlogModifyWindowAutomation? modifyAutomation = null)
    {
        _transport = transport;
        _modifyAutomation = modifyAutomation;
    }

    internal static System.Text.Encoding CreateCp932Encoding()
    {
        // Code page 932 can only be resolved through GetEncoding after the code pages provider has
        // been registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(
            932,
            System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback);
    }

    /// <summary>
    /// Only checks that the HAMLOG window exists; IsHamlogResponsive also asks HAMLOG to answer.
    /// </summary>
    public bool IsHamlogRunning()
    {
        return _transport.FindHamlogWindow() != IntPtr.Zero;
    }

    /// <summary>
    /// True when HAMLOG answers the database information query with a count, false when the window
    /// is absent, refuses the query, times out or sends an undecodable reply; without a response
    /// receiver, presence alone gives true.
    /// </summary>
    public bool IsHamlogResponsive()
    {
        var hwnd = _transport.FindHamlogWindow();
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        if (!_transport.CanReceiveResponses)
        {
            // Cannot query without a response receiver, so presence is all we can assume.
            return true;
        }

        try
        {
            // A reply without any count parses to null and therefore counts as unresponsive.
            return TryReadDatabaseInfo(hwnd) is not null;
        }
        catch (Exception ex) when (ex is HamlogResponseDecodeException or InvalidOperationException or TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Indices are payload order, so 8 is frequency and 9 is mode. Returns null when all five are
    /// present, otherwise one Failed result naming every blank one, for example "... automated
    /// save: time, mode."
    /// </summary>
    private static HamlogWriteResult? ValidateRequiredFields(IReadOnlyList<string> fields)
    {
        // Call, date, time, frequency and mode must be present before an
        // automated save.
        var missing = new[] { (0, "call"), (1, "date"), (2, "time"), (8, "frequency"), (9, "mode") }
            .Where(field => string.IsNullOrWhiteSpace(fields[field.Item1]))
            .Select(field => field.Item2)
            .ToArray();

        return missing.Length == 0
            ? null
            : HamlogWriteResult.Failed("HAMLOG write job is missing fields required before automated save: " + string.Join(", ", missing) + ".");
    }

    private static HamlogWriteResult? ValidateHamlogFieldsAreCp932(IReadOnlyList<string> fields)
    {
        // Encode each input-field value as CP932 and report the first field
        // that holds a character CP932 cannot represent.
        for (var i = 0; i < fields.Count && i < PayloadFieldNames.Length; i++)
        {
            try
            {
                // With the exception fallback, GetByteCount throws on the first unencodable
                // character without producing bytes; only the first failing field is reported and
                // later fields are not checked.
                _ = Cp932.GetByteCount(fields[i]);
            }
            catch (System.Text.EncoderFallbackException)
            {
                return HamlogWriteResult.Failed($"Field {PayloadFieldNames[i]} contains characters that cannot be encoded as CP932 for HAMLOG.");
            }
        }

        return null;
    }

    /// <summary>
    /// Mutates fields in place and returns descriptions of the changes for the stage log, such as
    /// "name-&gt;40b". A positive real column length lowers a limit but never raises it: name with
    /// a real length of 40 gets 40, with 100 it keeps 64.
    /// </summary>
    private static string[] FitFieldsToByteLimits(string[] fields, IReadOnlyDictionary<string, int>? realLengths)
    {
        // Shorten values to the field byte limits, preferring the real column
        // length when it is known and tighter. For remarks2:
        //   1. keep the whole value, including the HTID tag, when it fits;
        //   2. otherwise keep the HTID tag as-is and truncate the rest to the
        //      byte budget left after the tag and a separating space;
        //   3. otherwise truncate by itself to the full budget.
        var changes = new List<string>();
        for (var i = 0; i < fields.Length && i < PayloadFieldNames.Length; i++)
        {
            var fieldName = PayloadFieldNames[i];
            // Date and time have no byte limit, so they pass through unchanged.
            if (!HamlogFieldByteLimits.TryGetValue(fieldName, out var byteLimit))
            {
                continue;
            }

            var limit = byteLimit;
            if (realLengths is not null &&
                realLengths.TryGetValue(fieldName, out var realLength) &&
                realLength > 0)
            {
                limit = Math.Min(realLength, byteLimit);
            }

            var original = fields[i];
            var fitted = fieldName == "remarks2"
                ? FitRemarks2WithTag(original, limit)
                : TruncateCp932(original, limit);
            if (!string.Equals(original, fitted, StringComparison.Ordinal))
            {
                fields[i] = fitted;
                // The logged byte count is that of the fitted value, not of the original.
                changes.Add($"{fieldName}->{Cp932.GetByteCount(fitted)}b");
            }
        }

        return changes.ToArray();
    }

    /// <summary>
    /// Drops one UTF-16 character at a time from the end until the CP932 byte count fits, with
    /// double-byte characters counting two. With a limit of 3, "ab" followed by one double-byte
    /// character (4 bytes) becomes "ab"; null becomes empty, and a limit of 0 yields empty.
    /// </summary>
    private static string TruncateCp932(string text, int maxBytes)
    {
        var result = text ?? "";
        while (result.Length > 0 && Cp932.GetByteCount(result) > maxBytes)
        {
            result = result[..^1];
        }

        return result;
    }

    // Keep the HTID tag in remarks2 whole: keep the value whole when it fits,
    // otherwise keep the tag and give the rest whatever byte budget remains.
    private static string FitRemarks2WithTag(string remarks2, int maxBytes)
    {
        var value = remarks2 ?? "";
        var match = HtidTagRegex.Match(value);
        if (!match.Success)
        {
            return TruncateCp932(value, maxBytes);
        }

        // Only the first tag is kept while Replace removes every tag from the rest, and the result
        // is always rebuilt as rest, space, tag; a tag at the start of a value therefore moves to
        // its end even when the value fits, and the change is logged.
        var tag = match.Value;
        var tagBytes = Cp932.GetByteCount(tag);
        var rest = HtidTagRegex.Replace(value, "").Trim();
        // A tag longer than the whole budget is dropped and the rest is truncated by itself.
        if (tagBytes > maxBytes)
        {
            return TruncateCp932(rest, maxBytes);
        }

        if (rest.Length == 0)
        {
            return tag;
        }

        // Example: a limit of 20, a 10-byte tag and a rest of "hello world" give a budget of 9, so
        // the result is "hello wor", a space and the tag, 20 bytes in all.
        var restBudget = maxBytes - tagBytes - 1; // separating space
        if (restBudget <= 0)
        {
            return tag;
        }

        return TruncateCp932(rest, restBudget) + " " + tag;
    }

    /// <summary>
    /// Values are taken by PayloadIndex and sent in map order, except QSL, which goes first and
    /// only when non-blank; a blank QSL therefore leaves whatever the window held, which is why
    /// WriteQso clears the window before calling this. Every other field is sent even when blank,
    /// and any refused send throws InvalidOperationException.
    /// </summary>
    private void SendInputFields(IntPtr hwnd, IReadOnlyList<string> fields)
    {
        var qslField = InputFieldCommandMap.Single(static field => field.Command == CommandInputQsl);
        if (!string.IsNullOrWhiteSpace(fields[qslField.PayloadIndex]))
        {
            SendRequired(hwnd, qslField.Command, fields[qslField.PayloadIndex]);
        }

        foreach (var field in InputFieldCommandMap.Where(static field => field.Command != CommandInputQsl))
        {
            var command = field.Command;
            var value = fields[field.PayloadIndex];
            // ThwEnter is added only to a non-blank call entry; a blank call is sent without it.
            if (field.Command == CommandInputCall && !string.IsNullOrWhiteSpace(value))
            {
                command |= ThwEnter;
            }

            SendRequired(hwnd, command, value);
        }
    }

    /// <summary>
    /// Returns true when there is no QSL mismatch or when a resend cleared it; false makes WriteQso
    /// clear the input and fail. After a retest, mismatches is replaced by the fresh list, which
    /// may still hold RST mismatches for the caller to handle.
    /// </summary>
    private bool TryRecoverQslReadback(
        IntPtr hwnd,
        IReadOnlyList<string> fields,
        ref HamlogReadbackMismatch[] mismatches,
        List<string> stages)
    {
        // Only a QSL mismatch is handled here; without one there is nothing to recover.
        if (!mismatches.Any(mismatch => mismatch.FieldName == "qsl"))
        {
            return true;
        }

        var qslField = InputFieldCommandMap.Single(static field => field.Command == CommandInputQsl);
        var wanted = fields[qslField.PayloadIndex].Trim();
        var actualFields = TryReadInputFields(hwnd);
        // Position 9 in command order, which is also the line index of QSL in the readback.
        var fieldIndex = Array.IndexOf(InputFieldCommandMap, qslField);
        // Only values of one to three characters can be merged into the three-character QSL field.
        if (actualFields is null || wanted.Length == 0 || wanted.Length > 3)
        {
            stages.Add("qsl readback could not be recovered");
            return false;
        }

        // The input field holds three characters: resend the wanted value
        // followed by the characters HAMLOG already had after it.
        var actual = (fieldIndex < actualFields.Length ? actualFields[fieldIndex] : "").PadRight(3);
        // Example: wanted "AB" with HAMLOG holding "XYZ" resends "ABZ"; wanted "A" with an empty
        // field pads to three spaces and resends "A".
        var recovered = (wanted + actual.Substring(wanted.Length, 3 - wanted.Length)).TrimEnd();
        SendRequired(hwnd, qslField.Command, recovered);
        stages.Add("qsl field resent keeping the characters HAMLOG set");

        // A full readback is taken again, so other fields are checked afresh as well.
        var retest = TryValidateInputReadback(hwnd, fields);
        if (retest.Skipped)
        {
            stages.Add("readback unavailable after qsl resend");
            return false;
        }

        mismatches = retest.Mismatches;
        if (mismatches.Any(mismatch => mismatch.FieldName == "qsl"))
        {
            stages.Add("readback mismatch after qsl resend: " + DescribeReadbackMismatches(mismatches));
            return false;
        }

        // Tells a retest with no mismatch at all apart from one where only the QSL mismatch was
        // resolved.
        stages.Add(mismatches.Length == 0 ? "readback ok after qsl resend" : "qsl readback ok after qsl resend");
        return true;
    }

    /// <summary>
    /// Handles only the case where every remaining mismatch is an RST field and returns false
    /// without sending anything when another field differs. Both RST values from the job are
    /// resent, and success requires a full readback that then matches everywhere.
    /// </summary>
    private bool TryRecoverRstReadback(
        IntPtr hwnd,
        IReadOnlyList<string> fields,
        IReadOnlyList<HamlogReadbackMismatch> mismatches,
        List<string> stages)
    {
        if (!mismatches.All(mismatch => RstFieldNames.Contains(mismatch.FieldName)))
        {
            return false;
        }

        // Selects the two map entries whose payload names are rst_sent and rst_received, that is
        // commands 4 and 5.
        foreach (var field in InputFieldCommandMap.Where(static t => RstFieldNames.Contains(PayloadFieldNames[t.PayloadIndex])))
        {
            SendRequired(hwnd, field.Command, fields[field.PayloadIndex]);
        }

        stages.Add("rst fields resent");
        var retest = TryValidateInputReadback(hwnd, fields);
        if (retest.Skipped)
        {
            stages.Add("readback unavailable after rst resend");
            return false;
        }

        if (retest.Mismatches.Length != 0)
        {
            stages.Add("readback mismatch after rst resend: " + DescribeReadbackMismatches(retest.Mismatches));
            return false;
        }

        stages.Add("readback ok after rst resend");
        return true;
    }

    /// <summary>
    /// Counts visible child texts labelled Save; at least two are taken to mean that a record
    /// modify window is open, and a single one is not enough.
    /// </summary>
    private bool IsRecordModifyWindowOpen(IntPtr hwnd)
    {
        var saveButtonCount = 0;
        foreach (var text in _transport.GetVisibleChildTexts(hwnd))
        {
            // The scan stops at the second match.
            if (IsSaveButtonLabel(text.Text) && ++saveButtonCount >= 2)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsSaveButtonLabel(string text)
    {
        // An ampersand marks a keyboard accelerator in Windows control text, so "&Save" counts
        // too; the comparison ignores case and surrounding spaces.
        var normalized = (text ?? "").Replace("&", "", StringComparison.Ordinal).Trim();
        return string.Equals(normalized, "Save", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A zero return from the transport means HAMLOG refused the message. The exception names only
    /// the base command, and the callers' catch blocks turn it into Failed or Unknown depending on
    /// whether Save or Yes was already sent.
    /// </summary>
    private void SendRequired(IntPtr hwnd, int commandAndFlags, string text)
    {
        if (_transport.SendString(hwnd, commandAndFlags, text) == IntPtr.Zero)
        {
            throw new InvalidOperationException($"HAMLOG rejected WM_COPYDATA command {BaseCommand(commandAndFlags)}.");
        }
    }

    private void SendCommandRequired(IntPtr hwnd, int commandAndFlags)
    {
        if (_transport.SendCommand(hwnd, commandAndFlags) == IntPtr.Zero)
        {
            throw new InvalidOperationException($"HAMLOG rejected WM_COPYDATA command {BaseCommand(commandAndFlags)}.");
        }
    }

    private string? QueryText(IntPtr hwnd, int command)
    {
        // Returns null when the query cannot be performed, so callers degrade
        // gracefully instead of treating read-back as a guaranteed capability.
        if (!_transport.CanReceiveResponses)
        {
            return null;
        }

        // Clearing first keeps a late reply to an earlier query from being taken as the answer to
        // this one.
        _transport.ClearResponses();
        SendCommandRequired(hwnd, command);
        return _transport.WaitForResponse(ResponseTimeout);
    }

    /// <summary>
    /// Returns the input window's fields in command order: the reply to command 115 starts with an
    /// empty line, which is dropped so that index 0 is the call. Returns null when responses cannot
    /// be received.
    /// </summary>
    private string[]? TryReadInputFields(IntPtr hwnd)
    {
        var text = QueryText(hwnd, CommandReadAllFields);
        if (text is null)
        {
            return null;
        }

        var lines = SplitHamlogLines(text);
        if (lines.Length > 0 && lines[0].Length == 0)
        {
            return lines.Skip(1).ToArray();
        }

        return lines;
    }

    /// <summary>
    /// Compares job values with the input window position by position, normalizing date and time on
    /// both sides, so a sent "14:58J" and a read "1458" agree. Returns SkippedResult when no
    /// readback is possible; missing readback lines count as empty, and every difference not
    /// excused below becomes a mismatch.
    /// </summary>
    private HamlogReadbackResult TryValidateInputReadback(IntPtr hwnd, IReadOnlyList<string> expectedFields)
    {
        var actualFields = TryReadInputFields(hwnd);
        if (actualFields is null)
        {
            return HamlogReadbackResult.SkippedResult;
        }

        // Job values rearranged into command order so that they line up with the readback lines.
        var expected = InputFieldCommandMap.Select(field => expectedFields[field.PayloadIndex]).ToArray();
        // Field names in command order, so expected[i] and fieldNames[i] line up with the i-th
        // readback line.
        var fieldNames = InputFieldCommandMap.Select(field => PayloadFieldNames[field.PayloadIndex]).ToArray();
        var mismatches = new List<HamlogReadbackMismatch>();
        for (var i = 0; i < fieldNames.Length; i++)
        {
            var expectedValue = NormalizeReadbackValue(expected[i], fieldNames[i]);
            var actualValue = i < actualFields.Length ? NormalizeReadbackValue(actualFields[i], fieldNames[i]) : "";
            if (string.Equals(expectedValue, actualValue, StringComparison.Ordinal))
            {
                continue;
            }

            // A QSL field that begins with the sent value and only carries
            // extra characters HAMLOG kept is not reported as a mismatch.
            if (fieldNames[i] == "qsl" && expectedValue.Length > 0 && actualValue.StartsWith(expectedValue, StringComparison.Ordinal))
            {
                continue;
            }

            // An empty sent value that HAMLOG filled itself is not a write failure.
            if (expectedValue.Length == 0 && HamlogAutoPopulatedFields.Contains(fieldNames[i]))
            {
                continue;
            }

            mismatches.Add(new HamlogReadbackMismatch(
                fieldNames[i],
                expectedValue,
                actualValue));
        }

        // A result that was actually compared, even with mismatches, is never marked Skipped.
        return new HamlogReadbackResult(false, mismatches.ToArray());
    }

    /// <summary>
    /// Enters one QSO (the 14 fields of a write job, in payload order) into HAMLOG's input window
    /// and, when confirmSave is set, saves it and verifies the saved record.
    /// </summary>
    public HamlogWriteResult WriteQso(
        HamlogCopyDataPayload payload,
        bool confirmSave,
        string expectedDatabasePath = "",
        IReadOnlyDictionary<string, int>? fieldByteLengths = null)
    {
        // Deferred when HAMLOG is not running, a modify window is open or another database is
        // open; Failed when validation, entry or readback fails, after clearing the input;
        // MessageSent when confirmSave is false. Succeeded requires a changed record count and a
        // matching new record, and Unknown covers every case where Save was sent without that
        // proof.
        var stages = new List<string>();

        IntPtr hwnd;
        try
        {
            hwnd = _transport.FindHamlogWindow();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Windows window manager here (user32 is missing), so no HAMLOG can be running.
            hwnd = IntPtr.Zero;
        }

        if (hwnd == IntPtr.Zero)
        {
            return HamlogWriteResult.Deferred("Turbo HAMLOG is not running. The write job is deferred until HAMLOG is started.");
        }

        // Set right after Save is sent; from then on no error may clear the input or be reported
        // as Failed, since HAMLOG may already hold the QSO.
        var saveSent = false;

        // Appends the stage trail, for example "... Stages: input validation ok | record count:
        // 120 | fields sent."
        string WithStages(string message) =>
            stages.Count == 0 ? message : message + " Stages: " + string.Join(" | ", stages) + ".";

        // Best-effort: leaves nothing half-entered in the input window that a later Save (by the
        // operator or the next job) could store. A rejected clear is not an error of its own.
        void ClearInput() => _transport.SendString(hwnd, CommandClearInput, "");

        try
        {
            // Null lines become empty; ExtractFieldValues returns at most 14 values, so a payload
            // with fewer is rejected below.
            var fields = ExtractFieldValues(payload).Select(value => value ?? "").ToArray();
            if (fields.Length != ModifyFieldCount)
            {
                return HamlogWriteResult.Failed($"HAMLOG write job requires 14 fields, but it has {fields.Length}.");
            }

            // Mutates fields: the time becomes HH:MM with a zone letter, and in CW an RST of "59"
            // becomes "599"; the returned names go into the stage log.
            var normalized = NormalizeModifyTargetFields(fields);
            if (normalized.Length > 0)
            {
                stages.Add("normalized fields: " + string.Join(", ", normalized));
            }

            // HAMLOG uses "yy/MM/dd" in its date fields, so the date is converted at the boundary.
            fields[1] = FormatDateForHamlogInput(fields[1]);

            // The required-field check runs first, so a blank field is reported even if another
            // field holds characters CP932 lacks.
            var fieldError = ValidateRequiredFields(fields) ?? ValidateHamlogFieldsAreCp932(fields);
            if (fieldError is not null)
            {
                return fieldError;
            }

            // Runs after the CP932 check because TruncateCp932 uses the same encoder and would
            // throw on unencodable text.
            var trimmedFields = FitFieldsToByteLimits(fields, fieldByteLengths);
            if (trimmedFields.Length > 0)
            {
                stages.Add("fitted to field byte limits: " + string.Join(", ", trimmedFields));
            }

            stages.Add("input validation ok");

            // Entering fields while the operator edits a record there could cost them unsaved
            // edits, so nothing is sent until the modify window is closed.
            if (IsRecordModifyWindowOpen(hwnd))
            {
                return HamlogWriteResult.Deferred(WithStages("A HAMLOG record modify window is open. The write job is deferred until it is closed, so that unsaved edits in it are not lost."));
            }

            // Read before anything is entered: the count after Save is compared with it, and the
            // path keeps a job for one logbook out of another logbook's database.
            var databaseInfo = TryReadDatabaseInfo(hwnd);
            // A missing path on either side skips the database check instead of deferring the job.
            if (databaseInfo is not null
                && !string.IsNullOrWhiteSpace(expectedDatabasePath)
                && databaseInfo.HdbPath.Length > 0
                && !DatabasePathsMatch(databaseInfo.HdbPath, expectedDatabasePath))
            {
                return HamlogWriteResult.Deferred(WithStages(
                    $"HAMLOG has a different database open than the write target. Open: '{databaseInfo.HdbPath}', expected: '{expectedDatabasePath}'. " +
                    "The job is deferred until the target database is opened."));
            }

            // Without a count the QSO can still be entered, but a confirmed save can only end
            // Unknown because WaitForRecordCountChange needs a count to compare with.
            stages.Add(databaseInfo is null ? "record count unavailable" : $"record count: {databaseInfo.RecordCount}");

            // Clearing first keeps values left in the input window (a blank QSL is not sent at
            // all) from being saved with this QSO.
            SendRequired(hwnd, CommandClearInput, "");
            SendInputFields(hwnd, fields);
            stages.Add("fields sent");

            // The readback happens before Save so that a wrong entry can still be cleared without
            // anything being stored.
            var readback = TryValidateInputReadback(hwnd, fields);
            if (readback.Skipped)
            {
                stages.Add("readback unavailable");
            }
            else
            {
                var mismatches = readback.Mismatches;
                stages.Add(mismatches.Length == 0 ? "readback ok" : "readback mismatch: " + DescribeReadbackMismatches(mismatches));

                // The QSL recovery runs first and refreshes the mismatches; whatever remains must
                // be RST fields that a resend fixes.
                if (!TryRecoverQslReadback(hwnd, fields, ref mismatches, stages)
                    || (mismatches.Length > 0 && !TryRecoverRstReadback(hwnd, fields, mismatches, stages)))
                {
                    ClearInput();
                    return HamlogWriteResult.Failed(WithStages("HAMLOG did not take the QSO fields as sent. The input was cleared and nothing was saved."));
                }
            }

            // Without confirmSave the fields stay in the input window; nothing beyond the readback
            // is verified.
            if (!confirmSave)
            {
                return HamlogWriteResult.MessageSent(WithStages("The QSO was entered in HAMLOG's input window without saving; it waits for the operator to save it."));
            }

            // Save without HAMLOG's confirmation box, which would wait for someone to answer it.
            SendCommandRequired(hwnd, CommandSave | ThwSaveBoxOff);
            saveSent = true;
            stages.Add("save sent");

            // Polls for up to three seconds; for example, 120 before Save and 121 afterwards
            // yields 121, which is then read back as the new record's number.
            var afterSave = WaitForRecordCountChange(hwnd, databaseInfo);
            if (afterSave is null)
            {
                return HamlogWriteResult.Unknown(WithStages("Save was sent, but the HAMLOG record count did not change or could not be read. The save outcome is unknown."));
            }

            // The new record is the last one, so its number is the new count.
            var verification = TryVerifyPersistentRecord(hwnd, afterSave.RecordCount, fields, out var detail);
            // Only Verified is a success; Skipped, NoRecord and Mismatch all lead to Unknown,
            // because the count did change.
            if (verification == PersistentVerification.Verified)
            {
                return HamlogWriteResult.Succeeded(WithStages($"The QSO was saved in HAMLOG as record {afterSave.RecordCount} and verified: {detail}."));
            }

            return HamlogWriteResult.Unknown(WithStages($"The HAMLOG record count changed to {afterSave.RecordCount}, but the saved record could not be verified ({verification}: {detail})."));
        }
        catch (Exception ex) when (ex is HamlogResponseDecodeException or System.Text.EncoderFallbackException or InvalidOperationException or TimeoutException)
        {
            // Before Save nothing is stored, so the half-entered input is cleared and the job
            // fails; after Save the error says nothing about whether HAMLOG stored the QSO.
            if (saveSent)
            {
                return HamlogWriteResult.Unknown(WithStages("An error occurred after Save was sent, so the save outcome is unknown: " + ex.Message));
            }

            ClearInput();
            return HamlogWriteResult.Failed(WithStages(ex.Message));
        }
    }

    /// <summary>
    /// Replaces the values of one existing record after showing, step by step, that HAMLOG still
    /// holds the previous values, that the modify window shows them and then the new ones, and that
    /// the dialog is the known confirmation. Before and After arrive in payload order and are
    /// compared in command order. Stale means the record differs from Before, Stopped leaves an
    /// unexpected dialog to the operator, Failed results close the opened window, and Unknown
    /// follows whenever Yes may have saved.
    /// </summary>
    public HamlogWriteResult ModifyRecord(
        HamlogModifyRequest request,
        Action? onBeforeConfirm = null,
        string expectedDatabasePath = "",
        IReadOnlyDictionary<string, int>? fieldByteLengths = null)
    {
        var stages = new List<string>();

        var hwnd = _transport.FindHamlogWindow();
        if (hwnd == IntPtr.Zero)
        {
            return HamlogWriteResult.Failed("Turbo HAMLOG is not running.");
        }

        // The whole modify flow depends on synchronous queries and on driving
        // the live modify window. Without both the job is not attempted.
        if (_modifyAutomation is null || !_transport.CanReceiveResponses)
        {
            return HamlogWriteResult.Unsupported(
                "Modifying an existing HAMLOG record requires modify window automation and a WM_COPYDATA response receiver, which this agent does not have.");
        }

        if (request.RecordNumber <= 0 || request.Before.Count != ModifyFieldCount || request.After.Count != ModifyFieldCount)
        {
            return HamlogWriteResult.Failed("HAMLOG modify job requires a positive record number and 14 fields for both the previous and the target values.");
        }

        var automation = _modifyAutomation;
        var recordNumber = request.RecordNumber;
        // modifyWindow, confirm and confirmSent are captured by the local helpers and the catch
        // block, which use them to decide what to close and whether Cancel may still be pressed.
        var modifyWindow = IntPtr.Zero;
        HamlogDialogWindow? confirm = null;
        var confirmSent = false;

        string WithStages(string message) =>
            stages.Count == 0 ? message : message + " Stages: " + string.Join(" | ", stages) + ".";

        HamlogWriteResult Fail(string message) => HamlogWriteResult.Failed(WithStages(message));

        // Called only after the modify window has been found, so the handle it closes is the
        // window this job opened.
        HamlogWriteResult FailAndClose(HamlogWriteResult result)
        {
            automation.CloseWindow(modifyWindow);
            return result;
        }

        try
        {
            // Nulls become empty so that normalization, encoding and comparisons never see null.
            var beforeTemplate = request.Before.Select(value => value ?? "").ToArray();
            var afterTemplate = request.After.Select(value => value ?? "").ToArray();

            // Only the target is normalized; Before stays as given and is compared through
            // NormalizeModifyValue, which ignores separators in date and time but not a zone
            // letter.
            var normalizedTemplate = NormalizeModifyTargetFields(afterTemplate);
            if (normalizedTemplate.Length > 0)
            {
                stages.Add("normalized fields: " + string.Join(", ", normalizedTemplate));
            }

            // HAMLOG uses "yy/MM/dd" in its date fields, so the date is
            // converted at the boundary.
            var payloadOrder = afterTemplate;
            // payloadOrder is the same array as afterTemplate, so this date change and the byte
            // fitting below also reach target through ToCommandOrder.
            payloadOrder[1] = FormatDateForHamlogInput(payloadOrder[1]);

            // ValidateModifyDateTime runs last and sees the date already formatted as yy/MM/dd and
            // the normalized time.
            var fieldError = ValidateRequiredFields(payloadOrder)
                ?? ValidateHamlogFieldsAreCp932(payloadOrder)
                ?? ValidateModifyDateTime(payloadOrder);
            if (fieldError is not null)
            {
                return fieldError;
            }

            // Fitting only affects overflowing values that HAMLOG would
            // truncate anyway.
            var trimmedFields = FitFieldsToByteLimits(payloadOrder, fieldByteLengths);
            if (trimmedFields.Length > 0)
            {
                stages.Add("fitted to field byte limits: " + string.Join(", ", trimmedFields));
            }

            stages.Add("input validation ok");

            // Both arrays move to command order, the order of the command 119 readback and of the
            // modify window's edit fields.
            var before = ToCommandOrder(beforeTemplate);
            var target = ToCommandOrder(afterTemplate);

            // Computed before the DX adjustment; it decides whether the call edit field is set
            // directly after the block is sent.
            var callChanges = !SameModifyValue(target[CommandOrderCall], before[CommandOrderCall], "call");

            // Unlike WriteQso, a missing answer defers the job, because every later step depends
            // on queries.
            var databaseInfo = TryReadDatabaseInfo(hwnd);
            if (databaseInfo is null)
            {
                return HamlogWriteResult.Deferred(WithStages("HAMLOG did not answer the database information query (command 116). The modify job is deferred until HAMLOG responds."));
            }

            stages.Add($"record count: {databaseInfo.RecordCount}");

            // A job carries its target database as a full path; check the open HDB
            // against it so a job written against one database can never be applied
            // to another file with the same record numbers.
            if (!string.IsNullOrWhiteSpace(expectedDatabasePath)
                && databaseInfo.HdbPath.Length > 0
                && !DatabasePathsMatch(databaseInfo.HdbPath, expectedDatabasePath))
            {
                return HamlogWriteResult.Deferred(WithStages(
                    $"HAMLOG has a different database open than the modify target. " +
                    $"Open: '{databaseInfo.HdbPath}', expected: '{expectedDatabasePath}'. " +
                    "The job is deferred until the target database is opened."));
            }

            if (automation.FindVisibleModifyWindow(hwnd) != IntPtr.Zero)
            {
                return HamlogWriteResult.Deferred(WithStages("A HAMLOG record modify window is already open. The modify job is deferred until it is closed, so that unsaved edits in it are not discarded."));
            }

            // Any open dialog defers the job, since the confirmation dialog is later picked out of
            // whatever ListDialogs returns.
            var dialogs = automation.ListDialogs(hwnd);
            if (dialogs.Count > 0)
            {
                return HamlogWriteResult.Deferred(WithStages("A HAMLOG dialog is open (" + DescribeDialog(dialogs[0]) + "). The modify job is deferred until it is closed."));
            }

            // What HAMLOG holds at this record number must already be what the
            // job believes it is replacing.
            string[]? current = ReadModifyTargetRecord(hwnd, recordNumber, out var currentFlag, out var readDetail);
            if (current is null)
            {
                return HamlogWriteResult.Stale(WithStages($"HAMLOG record {recordNumber} could not be read as expected ({readDetail})."));
            }

            // Compares Before with the live record; any difference means the job was built from an
            // outdated view and ends Stale.
            var previousMismatches = CompareModifyFields(before, current);
            if (previousMismatches.Count > 0)
            {
                return HamlogWriteResult.Stale(WithStages($"HAMLOG record {recordNumber} no longer has the previous values: {DescribeReadbackMismatches(previousMismatches)}."));
            }

            stages.Add("target record matches previous values");

            // For a DX record, HAMLOG's own code is kept.
            if ((currentFlag & HamlogFlagDx) != 0 && !SameModifyValue(target[CommandOrderCode], current[CommandOrderCode], "code"))
            {
                // Overwrites the target in place, so every later comparison expects HAMLOG's code
                // and the record can already match the target.
                target[CommandOrderCode] = current[CommandOrderCode];
                stages.Add("dx record: code kept as HAMLOG value");
            }

            // When nothing would change, no window is opened and the result is Succeeded.
            if (CompareModifyFields(target, current).Count == 0)
            {
                return HamlogWriteResult.Succeeded(WithStages($"HAMLOG record {recordNumber} already has the target values; nothing was saved."));
            }

            SendRequired(hwnd, CommandShowModifyWindow, recordNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Polls FindVisibleModifyWindow until it returns a handle or WindowAppear elapses.
            modifyWindow = WaitForValue(() => automation.FindVisibleModifyWindow(hwnd), ModifyTimings.WindowAppear);
            if (modifyWindow == IntPtr.Zero)
            {
                return Fail($"The HAMLOG modify window did not open for record {recordNumber}.");
            }

            stages.Add("modify window opened");

            // Null means the window does not have exactly 14 edit fields.
            var displayed = ReadModifyWindowFields(automation, modifyWindow);
            if (displayed is null)
            {
                return FailAndClose(Fail("The HAMLOG modify window does not have the expected 14 input fields. Its layout differs from what this agent knows, so nothing was written."));
            }

            // Compared with current rather than Before; current was shown equal to Before under
            // the same normalization, and guards against the window showing another record.
            var displayMismatches = CompareModifyFields(current, displayed);
            if (displayMismatches.Count > 0)
            {
                return FailAndClose(Fail($"The HAMLOG modify window does not show record {recordNumber} as read by command 119: {DescribeReadbackMismatches(displayMismatches)}. Nothing was written."));
            }

            stages.Add("modify window content confirmed");

            // Send the target values to the modify window; a changed call sign
            // is then set in its edit field directly.
            SendRequired(hwnd, CommandSendToModifyWindow, BuildModifyBlock(target));

            if (callChanges)
            {
                // All 14 edits are required so that CommandOrderCall, position 0, indexes the call
                // field.
                var edits = automation.ReadEditFields(modifyWindow);
                if (edits.Count != ModifyFieldCount || !automation.SetEditText(edits[CommandOrderCall], target[CommandOrderCall]))
                {
                    return FailAndClose(Fail("The call sign could not be set in the HAMLOG modify window. Nothing was saved."));
                }

                stages.Add("call sign set");
            }

            // The window is read again so that both the block and the direct call edit are checked
            // before Save.
            var afterEntry = ReadModifyWindowFields(automation, modifyWindow);
            var entryMismatches = afterEntry is null ? null : CompareModifyFields(target, afterEntry);
            if (entryMismatches is null || entryMismatches.Count > 0)
            {
                var detail = entryMismatches is null ? "input fields could not be read" : DescribeReadbackMismatches(entryMismatches);
                return FailAndClose(Fail("The HAMLOG modify window did not take the target values (" + detail + "). Nothing was saved."));
            }

            stages.Add("target values written");

            if (!automation.ClickSaveButton(modifyWindow))
            {
                return FailAndClose(Fail("The Save button of the HAMLOG modify window was not found. Nothing was saved."));
            }

            stages.Add("save clicked");

            // Collects dialogs until either kind appears or ConfirmAppear elapses; if several
            // exist in one pass, the last confirmation-shaped and the last other dialog are kept,
            // and an unexpected one wins below even when the confirmation was found too.
            HamlogDialogWindow? unexpected = null;
            WaitUntil(() =>
            {
                foreach (var dialog in automation.ListDialogs(hwnd))
                {
                    if (IsModifyConfirmDialog(dialog))
                    {
                        confirm = dialog;
                    }
                    else
                    {
                        unexpected = dialog;
                    }
                }

                return confirm is not null || unexpected is not null;
            }, ModifyTimings.ConfirmAppear);

            if (unexpected is not null)
            {
                // Nothing is pressed on an unknown dialog; it is left for manual
                // handling along with the modify window.
                return HamlogWriteResult.Stopped(WithStages($"An unexpected HAMLOG dialog appeared after Save ({DescribeDialog(unexpected)}). Nothing was pressed; the dialog and the modify window need manual attention."));
            }

            if (confirm is null)
            {
                return FailAndClose(Fail("The HAMLOG modify confirmation dialog did not appear after Save. Nothing was saved."));
            }

            stages.Add("confirmation dialog identified");

            // Final checks before Yes is pressed.
            var guardReasons = new List<string>();
            // Every failed check adds a reason and any reason cancels the save, so the message
            // lists all of them; the modify window is expected to be disabled while its
            // confirmation is showing.
            if (automation.IsWindowEnabled(modifyWindow))
            {
                guardReasons.Add("modify window is not disabled");
            }

            var lastRead = ReadModifyWindowFields(automation, modifyWindow);
            if (lastRead is null)
            {
                guardReasons.Add("input fields could not be read");
            }
            else
            {
                var drift = CompareModifyFields(target, lastRead);
                if (drift.Count > 0)
                {
                    guardReasons.Add("modify window values changed: " + DescribeReadbackMismatches(drift));
                }
            }

            // Reads the database record again so that a change made elsewhere since the first read
            // cancels the save.
            var reRead = ReadModifyTargetRecord(hwnd, recordNumber, out _, out var reReadDetail);
            if (reRead is null)
            {
                guardReasons.Add("record could not be re-read (" + reReadDetail + ")");
            }
            else
            {
                var drift = CompareModifyFields(current, reRead);
                if (drift.Count > 0)
                {
                    guardReasons.Add("record changed before saving: " + DescribeReadbackMismatches(drift));
                }
            }

            // The callback runs only when every check passed, immediately before Yes; if it
            // throws, its message becomes a reason and the save is cancelled.
            if (guardReasons.Count == 0 && onBeforeConfirm is not null)
            {
                try
                {
                    onBeforeConfirm();
                }
                catch (Exception ex)
                {
                    guardReasons.Add("could not record the save attempt before confirming: " + ex.Message);
                }
            }

            if (guardReasons.Count > 0)
            {
                // Presses Cancel, waits for the dialog to close, then closes the modify window.
                automation.ClickDialogButton(confirm.Hwnd, DialogIdCancel);
                WaitUntil(() => !IsDialogStillOpen(automation, hwnd, confirm.Hwnd), ModifyTimings.ConfirmClose);
                return FailAndClose(Fail("Save was cancelled at the confirmation dialog because verification failed: " + string.Join("; ", guardReasons) + "."));
            }

            // If Yes cannot be pressed, Cancel is attempted so the dialog does not stay open.
            if (!automation.ClickDialogButton(confirm.Hwnd, DialogIdYes))
            {
                automation.ClickDialogButton(confirm.Hwnd, DialogIdCancel);
                return FailAndClose(Fail("The Yes button of the HAMLOG modify confirmation dialog was not found. Save was cancelled."));
            }

            // From here on any failure is Unknown and Cancel is no longer pressed.
            confirmSent = true;
            stages.Add("confirmed");

            // Wait for the confirmation dialog to close before reading the
            // record back.
            if (!WaitUntil(() => !IsDialogStillOpen(automation, hwnd, confirm.Hwnd), ModifyTimings.ConfirmClose))
            {
                return HamlogWriteResult.Unknown(WithStages("Yes was pressed on the HAMLOG modify confirmation dialog, but the dialog did not close. The save outcome is unknown."));
            }

            // Command 119 reads the record from the database; poll it until it
            // has the target values.
            string[]? saved = null;
            // Polls until the readback equals the target or Persist elapses; saved keeps the last
            // read either way.
            WaitUntil(() =>
            {
                saved = ReadModifyTargetRecord(hwnd, recordNumber, out _, out _);
                return saved is not null && CompareModifyFields(target, saved).Count == 0;
            }, ModifyTimings.Persist);

            // The count is read before the window closes; a different count than at the start
            // means records were added or removed meanwhile, which turns a matching record into
            // Unknown.
            var databaseInfoAfter = TryReadDatabaseInfo(hwnd);
            automation.CloseWindow(modifyWindow);

            // Succeeded requires both the target values and an unchanged record count.
            if (saved is not null && CompareModifyFields(target, saved).Count == 0)
            {
                if (databaseInfoAfter is not null && databaseInfoAfter.RecordCount == databaseInfo.RecordCount)
                {
                    return HamlogWriteResult.Succeeded(WithStages($"HAMLOG record {recordNumber} was modified and verified by command 119 (record count unchanged)."));
                }

                var countAfter = databaseInfoAfter?.RecordCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
                return HamlogWriteResult.Unknown(WithStages($"HAMLOG record {recordNumber} has the target values, but the record count changed or could not be read ({databaseInfo.RecordCount} -> {countAfter}). The database may have been edited concurrently."));
            }

            // A record still holding the previous values means Yes had no effect, so the result is
            // Failed.
            if (saved is not null && CompareModifyFields(current, saved).Count == 0)
            {
                return Fail($"HAMLOG record {recordNumber} still has the previous values after Yes was pressed. The modification was not applied.");
            }

            var savedDetail = saved is null ? "record could not be read" : DescribeReadbackMismatches(CompareModifyFields(target, saved));
            return HamlogWriteResult.Unknown(WithStages($"After saving, HAMLOG record {recordNumber} has neither the target nor the previous values ({savedDetail}). The save outcome is unknown."));
        }
        catch (Exception ex) when (ex is HamlogResponseDecodeException or System.Text.EncoderFallbackException or InvalidOperationException or TimeoutException)
        {
            // An exception after Yes was pressed says nothing about whether HAMLOG
            // saved, so report Unknown rather than Failed and clean up any
            // still-open windows we created.
            CleanUpAfterModifyException(automation, hwnd, modifyWindow, confirmSent ? null : confirm);

            return confirmSent
                ? HamlogWriteResult.Unknown(WithStages("An error occurred after Yes was pressed, so the save outcome is unknown: " + ex.Message))
                : HamlogWriteResult.Failed(WithStages(ex.Message));
        }
    }

    // Best-effort: close the confirmation dialog (via Cancel) and/or the modify
    // window when an exception interrupts the flow, so HAMLOG is not left with
    // a modal that would block the next job.
    private void CleanUpAfterModifyException(IHamlogModifyWindowAutomation automation, IntPtr hwnd, IntPtr modifyWindow, HamlogDialogWindow? pendingConfirm)
    {
        // Cleanup errors of the two kinds the transport and helpers throw are swallowed, so they
        // never replace the result the caller is about to return.
        try
        {
            // pendingConfirm is null once Yes was pressed, so Cancel is never sent after a
            // confirmed save.
            if (pendingConfirm is not null && IsDialogStillOpen(automation, hwnd, pendingConfirm.Hwnd))
            {
                automation.ClickDialogButton(pendingConfirm.Hwnd, DialogIdCancel);
                WaitUntil(() => !IsDialogStillOpen(automation, hwnd, pendingConfirm.Hwnd), ModifyTimings.ConfirmClose);
            }

            if (modifyWindow != IntPtr.Zero)
            {
                automation.CloseWindow(modifyWindow);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
        }
    }

    // Normalize the target fields for HAMLOG, keeping a time zone letter (J/U)
    // that the job gives explicitly on its time.
    private static string[] NormalizeModifyTargetFields(string[] fields)
    {
        // raw is captured before NormalizeFieldsForHamlog rewrites fields in place.
        var raw = (fields[PayloadIndexTime] ?? "").Trim();
        var normalized = NormalizeFieldsForHamlog(fields).ToList();

        // Example: a non-Japanese call with time "1458J" normalizes to "14:58U"; the explicit J
        // replaces the last character, giving "14:58J".
        var suffix = ExplicitTimeSuffix(raw);
        var normalizedTime = fields[PayloadIndexTime];
        if (suffix.Length > 0 && normalizedTime.Length > 0 && !normalizedTime.EndsWith(suffix, StringComparison.Ordinal))
        {
            fields[PayloadIndexTime] = normalizedTime[..^1] + suffix;
        }

        // For that call, "14:58J" as given ends up as "14:58J" again, so time is dropped from the
        // returned list even though it was rewritten in between.
        if (string.Equals(fields[PayloadIndexTime], raw, StringComparison.Ordinal))
        {
            // The time ended up as given, so it is not reported as normalized.
            normalized.Remove("time");
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// A J or U in either case right after a digit, returned uppercase: "1458j" gives "J", while
    /// "14:58" and a lone "J" give "".
    /// </summary>
    private static string ExplicitTimeSuffix(string time)
    {
        return time.Length >= 2 && char.IsDigit(time[^2]) && char.ToUpperInvariant(time[^1]) is 'J' or 'U'
            ? char.ToUpperInvariant(time[^1]).ToString()
            : "";
    }

    /// <summary>
    /// Reorders payload-order values into command order; for example result[3] is payloadOrder[7].
    /// </summary>
    private static string[] ToCommandOrder(string[] payloadOrder)
    {
        return InputFieldCommandMap.Select(field => payloadOrder[field.PayloadIndex]).ToArray();
    }

    /// <summary>
    /// Name of the payload field at a command-order position; 7 gives "code".
    /// </summary>
    private static string CommandOrderFieldName(int commandIndex)
    {
        return PayloadFieldNames[InputFieldCommandMap[commandIndex].PayloadIndex];
    }

    /// <summary>
    /// Body of command 21: an empty line, one line per field in command order, then an empty line,
    /// joined with CRLF; a blank value is sent as a single space so no field line is empty.
    /// Fourteen fields make 16 lines.
    /// </summary>
    private static string BuildModifyBlock(IReadOnlyList<string> target)
    {
        var lines = new List<string> { "" };
        lines.AddRange(target.Select(value => value.Trim().Length == 0 ? " " : value));
        lines.Add("");
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Reads a record through command 119 and returns its 14 fields in command order, or null with
    /// a detail. The reply needs at least 15 lines and must start with the requested number; a 16th
    /// line is parsed as the flag, which stays 0 when it is missing.
    /// </summary>
    private string[]? ReadModifyTargetRecord(IntPtr hwnd, int recordNumber, out int flag, out string detail)
    {
        flag = 0;
        var text = QueryRecord(hwnd, recordNumber);
        if (text is null)
        {
            detail = $"no response for record {recordNumber}";
            return null;
        }

        var lines = SplitHamlogLines(text);
        if (lines.Length < 15)
        {
            detail = "unexpected record readback format";
            return null;
        }

        if (!int.TryParse(lines[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var returnedRecord) || returnedRecord != recordNumber)
        {
            detail = $"command 119 returned record '{lines[0].Trim()}' for {recordNumber}";
            return null;
        }

        if (lines.Length > 15)
        {
            // TryParse leaves flag at 0 when the line is not a number.
            int.TryParse(lines[15].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out flag);
        }

        detail = "";
        return lines.Skip(1).Take(ModifyFieldCount).ToArray();
    }

    /// <summary>
    /// The edit texts are compared position by position with command-order arrays, so the
    /// automation must list the edits in that order; any count other than 14 yields null.
    /// </summary>
    private static string[]? ReadModifyWindowFields(IHamlogModifyWindowAutomation automation, IntPtr modifyWindow)
    {
        var edits = automation.ReadEditFields(modifyWindow);
        if (edits.Count != ModifyFieldCount)
        {
            return null;
        }

        return edits.Select(edit => edit.Text).ToArray();
    }

    /// <summary>
    /// Always checks all 14 positions, with a short list supplying empty values; mismatches carry
    /// the normalized values so messages show what was actually compared.
    /// </summary>
    private static List<HamlogReadbackMismatch> CompareModifyFields(IReadOnlyList<string> expected, IReadOnlyList<string> actual)
    {
        var mismatches = new List<HamlogReadbackMismatch>();
        for (var i = 0; i < ModifyFieldCount; i++)
        {
            var fieldName = CommandOrderFieldName(i);
            var expectedValue = i < expected.Count ? expected[i] : "";
            var actualValue = i < actual.Count ? actual[i] : "";
            if (!SameModifyValue(expectedValue, actualValue, fieldName))
            {
                mismatches.Add(new HamlogReadbackMismatch(fieldName, NormalizeModifyValue(expectedValue, fieldName), NormalizeModifyValue(actualValue, fieldName)));
            }
        }

        return mismatches;
    }

    private static bool SameModifyValue(string left, string right, string fieldName)
    {
        return string.Equals(NormalizeModifyValue(left, fieldName), NormalizeModifyValue(right, fieldName), StringComparison.Ordinal);
    }

    /// <summary>
    /// QSL is only trimmed at the end, so leading spaces matter and " A" differs from "A"; dates
    /// compare as yyMMdd digits and times as HHMM plus any zone letter.
    /// </summary>
    private static string NormalizeModifyValue(string value, string fieldName)
    {
        if (fieldName == "qsl")
        {
            return (value ?? "").TrimEnd();
        }

        var trimmed = (value ?? "").Trim();
        return fieldName switch
        {
            "date" => NormalizeHamlogDate(trimmed),
            "time" => NormalizeModifyTime(trimmed),
            _ => trimmed,
        };
    }

    // Times are compared by their digits plus a trailing time zone letter
    // (J/U), so a stored letter takes part in the comparison.
    private static string NormalizeModifyTime(string value)
    {
        // Example: "14:58J" gives "1458J" and "1458" gives "1458", so a time with a zone letter
        // never equals one without.
        var normalized = NormalizeHamlogTime(value);
        var marker = value.Length > 0 && char.IsLetter(value[^1])
            ? char.ToUpperInvariant(value[^1]).ToString()
            : "";
        return normalized + marker;
    }

    private static HamlogWriteResult? ValidateModifyDateTime(IReadOnlyList<string> payloadOrder)
    {
        // HAMLOG saves the modify window without validation, so a malformed
        // date or time is rejected before writing.
        var date = payloadOrder[1].Trim();
        // The date here is already formatted as yy/MM/dd, so the "20" prefix yields a four-digit
        // year; impossible values such as month 13, or a date that could not be formatted and
        // stayed as typed, fail the exact parse.
        if (!DateTime.TryParseExact("20" + date, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        {
            return HamlogWriteResult.Failed($"HAMLOG modify job has an invalid date '{date}'. HAMLOG saves the modify window without validation, so invalid values are rejected before writing.");
        }

        // Requires the HH:MM form with an optional J or U that NormalizeModifyTargetFields
        // produces from a four-digit time.
        var time = payloadOrder[PayloadIndexTime].Trim();
        if (!ModifyTimeRegex.IsMatch(time))
        {
            return HamlogWriteResult.Failed($"HAMLOG modify job has an invalid time '{time}'. HAMLOG saves the modify window without validation, so invalid values are rejected before writing.");
        }

        return null;
    }

    /// <summary>
    /// "#32770" is the standard Windows dialog class; the dialog also needs exactly one static text
    /// equal to ModifyConfirmText and Yes, No and Cancel buttons, so any other dialog counts as
    /// unexpected.
    /// </summary>
    private static bool IsModifyConfirmDialog(HamlogDialogWindow dialog)
    {
        return string.Equals(dialog.ClassName, "#32770", StringComparison.Ordinal)
            && string.Equals(dialog.Title.Trim(), ModifyConfirmTitle, StringComparison.Ordinal)
            && dialog.StaticTexts.Count == 1
            && string.Equals(dialog.StaticTexts[0].Trim(), ModifyConfirmText, StringComparison.Ordinal)
            && dialog.ButtonIds.Contains(DialogIdYes)
            && dialog.ButtonIds.Contains(DialogIdNo)
            && dialog.ButtonIds.Contains(DialogIdCancel);
    }

    /// <summary>
    /// A dialog counts as closed once its handle no longer appears in HAMLOG's dialog list.
    /// </summary>
    private static bool IsDialogStillOpen(IHamlogModifyWindowAutomation automation, IntPtr hwnd, IntPtr dialog)
    {
        return automation.ListDialogs(hwnd).Any(candidate => candidate.Hwnd == dialog);
    }

    /// <summary>
    /// Static texts are joined with " / " and cut to 120 characters plus "..." so messages stay
    /// short.
    /// </summary>
    private static string DescribeDialog(HamlogDialogWindow dialog)
    {
        var text = string.Join(" / ", dialog.StaticTexts);
        if (text.Length > 120)
        {
            text = text[..120] + "...";
        }

        return $"class='{dialog.ClassName}', title='{dialog.Title}', text='{text}'";
    }

    /// <summary>
    /// Returns the first non-zero handle the probe yields, or Zero when the timeout passes.
    /// </summary>
    private IntPtr WaitForValue(Func<IntPtr> probe, TimeSpan timeout)
    {
        var found = IntPtr.Zero;
        WaitUntil(() =>
        {
            found = probe();
            return found != IntPtr.Zero;
        }, timeout);
        return found;
    }

    /// <summary>
    /// The condition is checked before the first sleep and once more at or after the deadline, so
    /// even a zero timeout gets one check; ModifyTimings.PollInterval is slept between checks.
    /// </summary>
    private bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            if (condition())
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(ModifyTimings.PollInterval);
        }
    }

    /// <summary>
    /// Enters the call in HAMLOG's input window and returns what HAMLOG fills in from its userlist.
    /// The call is trimmed and uppercased first, and fewer than three characters fails without
    /// contacting HAMLOG.
    /// </summary>
    public HamlogUserlistLookupResultEnvelope LookupUserlist(string callsign)
    {
        var normalizedCallsign = (callsign ?? "").Trim().ToUpperInvariant();
        if (normalizedCallsign.Length < 3)
        {
            return HamlogUserlistLookupResultEnvelope.Failed("Callsign must be at least 3 characters for HAMLOG userlist lookup.");
        }

        var hwnd = _transport.FindHamlogWindow();
        if (hwnd == IntPtr.Zero)
        {
            return HamlogUserlistLookupResultEnvelope.Failed("Turbo HAMLOG is not running.");
        }

        if (!_transport.CanReceiveResponses)
        {
            return HamlogUserlistLookupResultEnvelope.Failed("HAMLOG response receiver is not available.");
        }

        // Only HamlogResponseNotReceivedException is retried, 250 ms apart; on the last attempt it
        // is reported with the retry count, while the other listed errors fail at once.
        for (var attempt = 1; attempt <= UserlistLookupMaxAttempts; attempt++)
        {
            try
            {
                // A lookup whose input readback does not arrive is retried.
                return ExecuteUserlistLookup(hwnd, normalizedCallsign);
            }
            catch (HamlogResponseNotReceivedException) when (attempt < UserlistLookupMaxAttempts)
            {
                Thread.Sleep(UserlistLookupRetryDelay);
            }
            catch (HamlogResponseNotReceivedException ex)
            {
                return HamlogUserlistLookupResultEnvelope.Failed($"{ex.Message} (retried {UserlistLookupMaxAttempts} times).");
            }
            catch (Exception ex) when (ex is HamlogResponseDecodeException or System.Text.EncoderFallbackException or InvalidOperationException or TimeoutException)
            {
                return HamlogUserlistLookupResultEnvelope.Failed(ex.Message);
            }
        }

        return HamlogUserlistLookupResultEnvelope.Failed("HAMLOG input readback did not return a response.");
    }

    private HamlogUserlistLookupResultEnvelope ExecuteUserlistLookup(IntPtr hwnd, string normalizedCallsign)
    {
        // Clearing first keeps values from an earlier entry from being read as userlist data.
        SendRequired(hwnd, CommandClearInput, "");
        SendRequired(hwnd, CommandInputCall | ThwEnter, normalizedCallsign);
        // Give HAMLOG time to process the call entry before the duplicate check.
        Thread.Sleep(100);
        SendCommandRequired(hwnd, CommandDuplicateCheck);
        // Null only when no readback succeeded at all; the exception then lets LookupUserlist
        // retry.
        var fields = WaitForUserlistFields(hwnd)
            ?? throw new HamlogResponseNotReceivedException("HAMLOG input readback did not return a response.");

        // These indices are command order (InputFieldCommandMap positions), which the readback
        // uses once TryReadInputFields drops its leading empty line: 7 is the code, 9 the QSL
        // field (not part of the userlist), 10 to 13 name, QTH and both remarks.
        var result = new HamlogUserlistLookupResult(
            Callsign: NormalizeReadbackValue(GetField(fields, CommandOrderCall), "call").ToUpperInvariant(),
            Code: GetField(fields, CommandOrderCode).Trim(),
            Grid: GetField(fields, 8).Trim().ToUpperInvariant(),
            Name: GetField(fields, 10).Trim(),
            Qth: GetField(fields, 11).Trim(),
            Remarks1: GetField(fields, 12).Trim(),
            Remarks2: GetField(fields, 13).Trim(),
            HqslStatus: "",
            HamlogStatusText: "");

        // The status text is read from the visible child windows after the fields, and HqslStatus
        // is derived from it in a second step.
        result = result with
        {
            HamlogStatusText = TryReadHamlogStatusText(hwnd),
        };

        result = result with
        {
            HqslStatus = ParseHqslStatus(result.HamlogStatusText),
        };

        // NotFound only when every userlist field and the status text are blank; the call sign
        // alone does not count as a hit.
        if (string.IsNullOrWhiteSpace(result.Code) &&
            string.IsNullOrWhiteSpace(result.Grid) &&
            string.IsNullOrWhiteSpace(result.Name) &&
            string.IsNullOrWhiteSpace(result.Qth) &&
            string.IsNullOrWhiteSpace(result.Remarks1) &&
            string.IsNullOrWhiteSpace(result.Remarks2) &&
            string.IsNullOrWhiteSpace(result.HamlogStatusText))
        {
            return HamlogUserlistLookupResultEnvelope.NotFound("HAMLOG userlist did not populate any input fields.");
        }

        return HamlogUserlistLookupResultEnvelope.Ready("HAMLOG userlist lookup completed.", result);
    }

    /// <summary>
    /// Picks one visible child text as HAMLOG's status line: first any text containing "hQSL",
    /// preferring the lowest on screen (largest Bottom) and then the longest. Otherwise any text of
    /// six or more characters that is not a common input-window label, ordered the same way.
    /// Returns "" when there is no candidate.
    /// </summary>
    private string TryReadHamlogStatusText(IntPtr hwnd)
    {
        var windows = _transport.GetVisibleChildTexts(hwnd);
        if (windows.Count == 0)
        {
            return "";
        }

        var candidate = windows
            .Where(item => item.Text.Contains("hQSL", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Bottom)
            .ThenByDescending(item => item.Text.Length)
            .FirstOrDefault();

        if (candidate is not null)
        {
            return NormalizeWindowText(candidate.Text);
        }

        candidate = windows
            .Where(item => item.Text.Trim().Length >= 6 && !IsCommonInputWindowLabel(item.Text))
            .OrderByDescending(item => item.Bottom)
            .ThenByDescending(item => item.Text.Length)
            .FirstOrDefault();

        return candidate is null ? "" : NormalizeWindowText(candidate.Text);
    }

    /// <summary>
    /// Gives "user" only when the status starts with the star-framed hQSL User marker, in any case
    /// and with spaces, underscores or hyphens between its parts; anything else gives "".
    /// </summary>
    private static string ParseHqslStatus(string statusText)
    {
        var trimmed = (statusText ?? "").Trim();
        if (Regex.IsMatch(trimmed, @"^★\s*h\s*QSL[_\s-]*User\s*★", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return "user";
        }

        return "";
    }

    /// <summary>
    /// Trims and collapses every whitespace run to a single space.
    /// </summary>
    private static string NormalizeWindowText(string text)
    {
        return Regex.Replace((text ?? "").Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Exact labels of the input window's own controls, excluded from the status-text fallback so a
    /// label is not taken for the status.
    /// </summary>
    private static bool IsCommonInputWindowLabel(string text)
    {
        var trimmed = (text ?? "").Trim();
        return trimmed is "Call" or "Code" or "Date" or "Time" or "Freq" or "Mode" or "Save" or "DX" or "My" or "CQ" or "His" or "G-L" or "QSL" or "QTH" or "His Name" or "Remarks1" or "Remarks2" or "Next LOG" or "Clear" or "1" or "2";
    }

    /// <summary>
    /// Polls command 115 every 100 ms for up to two seconds. Returns the first readback with any
    /// userlist field filled, otherwise the last readback even if empty, or null when none could be
    /// read.
    /// </summary>
    private string[]? WaitForUserlistFields(IntPtr hwnd)
    {
        string[]? lastFields = null;
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2);
        while (DateTimeOffset.UtcNow < deadline)
        {
            lastFields = TryReadInputFields(hwnd);
            if (lastFields is not null && HasUserlistCompletionFields(lastFields))
            {
                return lastFields;
            }

            Thread.Sleep(100);
        }

        return lastFields;
    }

    /// <summary>
    /// Positions 7, 8 and 10 to 13 in command order, that is code, grid, name, QTH and both
    /// remarks; call and QSL are not evidence of a userlist hit.
    /// </summary>
    private static bool HasUserlistCompletionFields(IReadOnlyList<string> fields)
    {
        return !string.IsNullOrWhiteSpace(GetField(fields, CommandOrderCode))
            || !string.IsNullOrWhiteSpace(GetField(fields, 8))
            || !string.IsNullOrWhiteSpace(GetField(fields, 10))
            || !string.IsNullOrWhiteSpace(GetField(fields, 11))
            || !string.IsNullOrWhiteSpace(GetField(fields, 12))
            || !string.IsNullOrWhiteSpace(GetField(fields, 13));
    }

    /// <summary>
    /// An out-of-range index gives "", so short readbacks never throw.
    /// </summary>
    private static string GetField(IReadOnlyList<string> fields, int index)
    {
        return index < fields.Count ? fields[index] : "";
    }

    /// <summary>
    /// Record count and open database path from command 116; the path is empty when the reply holds
    /// none.
    /// </summary>
    private sealed record HamlogDatabaseInfo(int RecordCount, string HdbPath = "");

    /// <summary>
    /// Null when responses cannot be received or the reply contains no count.
    /// </summary>
    private HamlogDatabaseInfo? TryReadDatabaseInfo(IntPtr hwnd)
    {
        var text = QueryText(hwnd, CommandReadDatabaseInfo);
        return text is null ? null : ParseDatabaseInfo(text);
    }

    /// <summary>
    /// Accepts "Count=" and "HDB=" lines with keys in any case, and a bare layout where the first
    /// line with a number is the count and the next non-empty line is the path. "Count=120" with
    /// "HDB=x" and bare lines "120" then "x" both give 120 and "x"; without any number the result
    /// is null.
    /// </summary>
    private static HamlogDatabaseInfo? ParseDatabaseInfo(string text)
    {
        int? count = null;
        var hdbPath = "";
        var lines = SplitHamlogLines(text);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("HDB=", StringComparison.OrdinalIgnoreCase))
            {
                hdbPath = line["HDB=".Length..].Trim();
                continue;
            }

            if (line.StartsWith("Count=", StringComparison.OrdinalIgnoreCase))
            {
                // The first signed integer on the line is used; a Count line without one leaves
                // the count unset.
                var countMatch = Regex.Match(line, @"-?\d+");
                if (countMatch.Success && int.TryParse(countMatch.Value, out var countValue))
                {
                    count = countValue;
                }

                continue;
            }

            if (count is null)
            {
                var numberMatch = Regex.Match(line, @"-?\d+");
                if (numberMatch.Success && int.TryParse(numberMatch.Value, out var fallbackCount))
                {
                    count = fallbackCount;
                }

                continue;
            }

            // After the count, the first other non-empty line becomes the path unless an HDB line
            // already set it.
            if (hdbPath.Length == 0)
            {
                hdbPath = line;
            }
        }

        if (count is null)
        {
            return null;
        }

        return new HamlogDatabaseInfo(count.Value, hdbPath);
    }

    /// <summary>
    /// Used by WriteQso and ModifyRecord before any field is sent; after normalization the
    /// comparison ignores case, slash direction, trailing separators and surrounding whitespace or
    /// NULs.
    /// </summary>
    internal static bool DatabasePathsMatch(string openPath, string expectedPath)
    {
        return string.Equals(
            NormalizeDatabasePath(openPath),
            NormalizeDatabasePath(expectedPath),
            StringComparison.Ordinal);
    }

    private static string NormalizeDatabasePath(string path)
    {
        // Example: "D:/Log/Main.HDB/" and "d:\log\main.hdb" both normalize to "d:\log\main.hdb".
        return (path ?? "")
            .Trim()
            .Trim('\0')
            .Trim()
            .Replace('/', '\\')
            .TrimEnd('\\')
            .ToLowerInvariant();
    }

    private static string DescribeReadbackMismatches(IReadOnlyList<HamlogReadbackMismatch> mismatches)
    {
        return string.Join(", ", mismatches.Select(DescribeReadbackMismatch));
    }

    // Fields whose values are shown in mismatch descriptions; for the others
    // only the lengths are reported.
    private static readonly HashSet<string> ReadbackDiagnosticValueFields = new(StringComparer.Ordinal)
    {
        "call", "date", "time", "code", "grid", "qsl", "rst_sent", "rst_received", "frequency", "mode",
    };

    /// <summary>
    /// For example "mode(sent='CW' got='SSB')" for a listed field and "name(sent 5 chars, got 0
    /// chars)" for the others.
    /// </summary>
    private static string DescribeReadbackMismatch(HamlogReadbackMismatch mismatch)
    {
        if (!ReadbackDiagnosticValueFields.Contains(mismatch.FieldName))
        {
            return $"{mismatch.FieldName}(sent {mismatch.Sent.Length} chars, got {mismatch.Actual.Length} chars)";
        }

        return $"{mismatch.FieldName}(sent='{mismatch.Sent}' got='{mismatch.Actual}')";
    }

    /// <summary>
    /// Reads the newly saved record and checks only PersistentRecordIdentityFields, plus that the
    /// saved remarks2 contains the HTID tag when the sent one held it. Returns Skipped without a
    /// receiver, NoRecord when the record cannot be read in the expected shape, Mismatch with a
    /// list such as "mode(CW!=SSB)", or Verified.
    /// </summary>
    private PersistentVerification TryVerifyPersistentRecord(
        IntPtr hwnd,
        int recordNumber,
        IReadOnlyList<string> sentFields,
        out string detail)
    {
        detail = "";
        if (!_transport.CanReceiveResponses)
        {
            return PersistentVerification.Skipped;
        }

        var text = QueryRecord(hwnd, recordNumber);
        if (text is null)
        {
            detail = $"no response for record {recordNumber}";
            return PersistentVerification.NoRecord;
        }

        var lines = SplitHamlogLines(text);
        if (lines.Length < 15)
        {
            detail = "unexpected record readback format";
            return PersistentVerification.NoRecord;
        }

        // The fields after the record number, in command order.
        var actual = lines.Skip(1).Take(ModifyFieldCount).ToArray();
        var mismatches = new List<string>();
        foreach (var (fieldIndex, fieldName) in PersistentRecordIdentityFields)
        {
            // fieldIndex is a command-order position; the map turns it into the payload index of
            // the sent value.
            var sentIndex = InputFieldCommandMap[fieldIndex].PayloadIndex;
            var sentValue = NormalizeReadbackValue(GetField(sentFields, sentIndex), fieldName);
            var actualValue = fieldIndex < actual.Length
                ? NormalizeReadbackValue(actual[fieldIndex], fieldName)
                : "";
            if (!string.Equals(sentValue, actualValue, StringComparison.Ordinal))
            {
                mismatches.Add($"{fieldName}({sentValue}!={actualValue})");
            }
        }

        // Index 13 is remarks2 in both payload order and command order.
        var htidTag = ExtractHtidTag(GetField(sentFields, 13));
        if (htidTag.Length > 0)
        {
            var remarks2 = actual.Length > 13 ? actual[13] : "";
            if (!remarks2.Contains(htidTag, StringComparison.Ordinal))
            {
                mismatches.Add($"htid({htidTag})");
            }
        }

        if (mismatches.Count > 0)
        {
            detail = string.Join(", ", mismatches);
            return PersistentVerification.Mismatch;
        }

        // The detail reports the record number as HAMLOG returned it.
        detail = $"record {lines[0].Trim()} matched call/date/time/freq/mode" + (htidTag.Length > 0 ? " and HTID tag" : "");
        return PersistentVerification.Verified;
    }

    /// <summary>
    /// Only Verified counts as success in WriteQso.
    /// </summary>
    private enum PersistentVerification
    {
        Skipped,
        Verified,
        Mismatch,
        NoRecord,
    }

    /// <summary>
    /// Unlike QueryText, it does not check CanReceiveResponses and reports a refused send as null
    /// instead of throwing; both callers check the receiver beforehand.
    /// </summary>
    private string? QueryRecord(IntPtr hwnd, int recordNumber)
    {
        _transport.ClearResponses();
        if (_transport.SendString(hwnd, CommandReadRecordByNumber, recordNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)) == IntPtr.Zero)
        {
            return null;
        }

        return _transport.WaitForResponse(ResponseTimeout);
    }

    /// <summary>
    /// The first HTID tag in the value, or "" when there is none.
    /// </summary>
    private static string ExtractHtidTag(string value)
    {
        var match = HtidTagRegex.Match(value ?? "");
        return match.Success ? match.Value : "";
    }

    /// <summary>
    /// Any change counts, including a drop; polls every 250 ms for up to three seconds and returns
    /// the first changed info, or null when there was no count before Save or it never changed.
    /// </summary>
    private HamlogDatabaseInfo? WaitForRecordCountChange(IntPtr hwnd, HamlogDatabaseInfo? beforeSave)
    {
        if (beforeSave is null)
        {
            return null;
        }

        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(3);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var afterSave = TryReadDatabaseInfo(hwnd);
            if (afterSave is not null && afterSave.RecordCount != beforeSave.RecordCount)
            {
                return afterSave;
            }

            Thread.Sleep(250);
        }

        return null;
    }

    /// <summary>
    /// Treats CRLF, a lone CR and LF alike; an empty text gives one empty line.
    /// </summary>
    private static string[] SplitHamlogLines(string text)
    {
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    }

    /// <summary>
    /// Only date and time are reshaped, so a readback "1458" and a sent "14:58J" both become
    /// "1458"; other fields are just trimmed.
    /// </summary>
    private static string NormalizeReadbackValue(string value, string fieldName)
    {
        var trimmed = value.Trim();
        return fieldName switch
        {
            "date" => NormalizeHamlogDate(trimmed),
            "time" => NormalizeHamlogTime(trimmed),
            _ => trimmed,
        };
    }

    /// <summary>
    /// An eight-digit value beginning with 20 loses those two digits and six digits stay as they
    /// are, so yyyy/MM/dd and yy/MM/dd forms compare equal; anything else is returned trimmed.
    /// </summary>
    private static string NormalizeHamlogDate(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 8 && digits.StartsWith("20", StringComparison.Ordinal))
        {
            return digits[2..];
        }

        return digits.Length == 6 ? digits : value.Trim();
    }

    // HAMLOG's input fields use "yy/MM/dd".
    private static string FormatDateForHamlogInput(string value)
    {
        // Separators are ignored: eight digits beginning with 20 lose the century, and six digits
        // are taken as yyMMdd; any other value is passed on trimmed.
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 8 && digits.StartsWith("20", StringComparison.Ordinal))
        {
            return $"{digits.Substring(2, 2)}/{digits.Substring(4, 2)}/{digits.Substring(6, 2)}";
        }

        if (digits.Length == 6)
        {
            return $"{digits.Substring(0, 2)}/{digits.Substring(2, 2)}/{digits.Substring(4, 2)}";
        }

        return (value ?? "").Trim();
    }

    /// <summary>
    /// Four digits are taken as HHMM; anything else, such as "1:05", comes back trimmed.
    /// </summary>
    private static string NormalizeHamlogTime(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 4 ? digits : value.Trim();
    }

    /// <summary>
    /// For example CommandSave | ThwSaveBoxOff gives 18.
    /// </summary>
    private static int BaseCommand(int commandAndFlags)
    {
        return commandAndFlags & 0xFFFF;
    }

    /// <summary>
    /// With at least 15 lines and an empty first line the fields follow that line; otherwise the
    /// first lines are taken. Either way at most 14 values are returned, and WriteQso rejects
    /// fewer.
    /// </summary>
    private static string[] ExtractFieldValues(HamlogCopyDataPayload payload)
    {
        if (payload.Lines.Count >= 15 && payload.Lines[0].Length == 0)
        {
            // A payload with a leading empty line carries the fields after it.
            return payload.Lines.Skip(1).Take(ModifyFieldCount).ToArray();
        }

        return payload.Lines.Take(ModifyFieldCount).ToArray();
    }

    /// <summary>
    /// One input field: the command that sets it and the payload index of its value.
    /// </summary>
    private sealed record HamlogInputField(int Command, int PayloadIndex);

    /// <summary>
    /// A field name with the normalized sent and read values.
    /// </summary>
    private sealed record HamlogReadbackMismatch(string FieldName, string Sent, string Actual);

    /// <summary>
    /// Skipped is true only when no readback could be taken, and then Mismatches is empty.
    /// </summary>
    private sealed record HamlogReadbackResult(bool Skipped, HamlogReadbackMismatch[] Mismatches)
    {
        public static HamlogReadbackResult SkippedResult { get; } = new(true, Array.Empty<HamlogReadbackMismatch>());

        public IEnumerable<string> MismatchedFields => Mismatches.Select(mismatch => mismatch.FieldName);
    }

    /// <summary>
    /// Mutates fields and returns the names it changed; an array too short to hold mode is left
    /// alone.
    /// </summary>
    private static string[] NormalizeFieldsForHamlog(string[] fields)
    {
        var changed = new List<string>();
        if (fields.Length <= PayloadIndexMode)
        {
            return Array.Empty<string>();
        }

        // Bring the time into the HH:MM form with its time zone letter.
        NormalizeTimeFieldForHamlog(fields, changed);

        // Both RST fields are adjusted against the job's mode before anything is sent.
        NormalizeRstFieldForMode(fields, PayloadIndexRstReceived, "rst_received", fields[PayloadIndexMode], changed);
        NormalizeRstFieldForMode(fields, PayloadIndexRstSent, "rst_sent", fields[PayloadIndexMode], changed);
        return changed.ToArray();
    }

    /// <summary>
    /// Writes the time back and records "time" only when normalization changed it.
    /// </summary>
    private static void NormalizeTimeFieldForHamlog(string[] fields, ICollection<string> changed)
    {
        var normalized = NormalizeTimeForCallsign(fields[PayloadIndexTime], fields[PayloadIndexCall]);
        if (!string.Equals(fields[PayloadIndexTime], normalized, StringComparison.Ordinal))
        {
            fields[PayloadIndexTime] = normalized;
            changed.Add("time");
        }
    }

    // Canonical HH:MM with the time zone letter derived from the call sign
    // (Japanese calls are JST, others UTC): "1458" becomes "14:58J" for a
    // Japanese call. A time that does not collapse to 4 digits is returned
    // trimmed and otherwise unchanged.
    private static string NormalizeTimeForCallsign(string time, string callsign)
    {
        // A time that does not reduce to four digits skips the HH:MM form and gets no zone letter.
        var hhmm = NormalizeHamlogTime(time);
        if (hhmm.Length != 4)
        {
            return (time ?? "").Trim();
        }

        var zoneLetter = IsJapanCallsign(callsign) ? "J" : "U";
        return hhmm[..2] + ":" + hhmm[2..] + zoneLetter;
    }

    /// <summary>
    /// Japanese when the trimmed, uppercased call starts with JA to JS, 7J to 7N or 8J to 8N; this
    /// chooses J over U in NormalizeTimeForCallsign.
    /// </summary>
    private static bool IsJapanCallsign(string callsign) =>
        Regex.IsMatch((callsign ?? "").Trim().ToUpperInvariant(), @"^(J[A-S]|7[J-N]|8[J-N])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Writes the value back and records the field name only when normalization changed it.
    /// </summary>
    private static void NormalizeRstFieldForMode(string[] fields, int fieldIndex, string fieldName, string mode, ICollection<string> changed)
    {
        if (fields.Length <= fieldIndex)
        {
            return;
        }

        var normalized = NormalizeRstForMode(fields[fieldIndex], mode);
        if (!string.Equals(fields[fieldIndex], normalized, StringComparison.Ordinal))
        {
            fields[fieldIndex] = normalized;
            changed.Add(fieldName);
        }
    }

    /// <summary>
    /// Only in CW, in any case, is a two-digit "59" widened to "599"; all other values, and all
    /// values in other modes, are just trimmed.
    /// </summary>
    private static string NormalizeRstForMode(string value, string mode)
    {
        var trimmedValue = (value ?? "").Trim();
        var trimmedMode = (mode ?? "").Trim();
        if (!string.Equals(trimmedMode, "CW", StringComparison.OrdinalIgnoreCase))
        {
            return trimmedValue;
        }

        return trimmedValue == "59" ? "599" : trimmedValue;
    }
}
