namespace DalriRix.Agent.Tests;

/// <summary>
/// Answers WM_COPYDATA commands as Turbo HAMLOG does: input commands 1-14 fill the input window
/// (kept in command order), 16 clears it, 115 reads it back, 116 gives the record count, 18 saves
/// the input as a new record and 119 reads a record by number; 20 opens the modify window on a
/// record and 21 enters a block of fields in it.
/// </summary>
internal sealed class FakeHamlog : IHamlogCopyDataTransport
{
    private string? _response;

    public bool Running { get; set; } = true;
    public bool ModifyWindowOpen { get; set; }
    public string[] Input { get; private set; } = Blank();
    public List<string[]> Records { get; } = new();
    public int MessagesReceived => Log.Count;

    /// <summary>What HAMLOG was told, in order: each command number, and the confirmation button
    /// pressed by <see cref="FakeModifyWindow"/>.</summary>
    public List<string> Log { get; } = new();

    /// <summary>Userlist entries by call: code, grid, QSL, name, QTH, remarks 1 and 2, which HAMLOG
    /// puts into command-order positions 7-13 when the call is entered with Enter.</summary>
    public Dictionary<string, string[]> Userlist { get; } = new();

    /// <summary>The open modify window's fields in command order (null when closed), and its record.</summary>
    public string[]? ModifyFields { get; set; }
    public int ModifyRecordNumber { get; private set; }

    /// <summary>Called after each input command with its command-order position, so a test can
    /// make HAMLOG change fields the way it does on its own.</summary>
    public Action<int, string[]>? AfterInput { get; set; }

    public bool CanReceiveResponses => true;

    public static string[] Blank() => Enumerable.Repeat("", 14).ToArray();

    public nint FindHamlogWindow() => Running ? 1 : 0;

    public nint SendString(nint hwnd, int commandAndFlags, string text)
    {
        var command = commandAndFlags & 0xFFFF;
        Log.Add(command.ToString());
        if (command is >= 1 and <= 14)
        {
            Input[command - 1] = text;
            if (command == 1 && (commandAndFlags & 0x10000) != 0 && Userlist.TryGetValue(text, out var entry))
            {
                entry.CopyTo(Input, 7);
            }

            AfterInput?.Invoke(command - 1, Input);
        }
        else if (command == 16)
        {
            Input = Blank();
        }
        else if (command == 119)
        {
            var number = int.Parse(text);
            _response = number >= 1 && number <= Records.Count
                ? number + "\r\n" + string.Join("\r\n", Records[number - 1]) + "\r\n0"
                : null;
        }
        else if (command == 20)
        {
            ModifyRecordNumber = int.Parse(text);
            ModifyFields = Records[ModifyRecordNumber - 1].ToArray();
        }
        else if (command == 21)
        {
            // The block is framed by empty lines. The call is left alone: a changed call is typed
            // into its edit field directly.
            Array.Copy(text.Split(["\r\n"], StringSplitOptions.None), 2, ModifyFields!, 1, 13);
        }

        return 1;
    }

    public nint SendCommand(nint hwnd, int commandAndFlags)
    {
        Log.Add((commandAndFlags & 0xFFFF).ToString());
        switch (commandAndFlags & 0xFFFF)
        {
            case 115:
                _response = "\r\n" + string.Join("\r\n", Input);
                break;
            case 116:
                _response = $"Count={Records.Count}\r\nHDB=C:\\HAMLOG\\Hamlog.hdb";
                break;
            case 18:
                Records.Add(Input);
                Input = Blank();
                break;
        }

        return 1;
    }

    public void ClearResponses() => _response = null;

    public string? WaitForResponse(TimeSpan timeout) => _response;

    public IReadOnlyList<HamlogWindowText> GetVisibleChildTexts(nint hwnd) => ModifyWindowOpen
        ? [new("Save", 0, 0, 40, 20), new("&Save", 0, 100, 40, 120)]
        : [new("Save", 0, 0, 40, 20)];
}

/// <summary>
/// HAMLOG's record modify window as the native automation sees it: Save raises the "データの修正"
/// confirmation, which disables the window until answered, and Yes stores the window's fields.
/// </summary>
internal sealed class FakeModifyWindow(FakeHamlog hamlog) : IHamlogModifyWindowAutomation
{
    private bool _confirming;

    public nint FindVisibleModifyWindow(nint mainHwnd) => hamlog.ModifyFields is null ? 0 : 2;

    public IReadOnlyList<HamlogEditField> ReadEditFields(nint window) =>
        hamlog.ModifyFields!.Select((text, i) => new HamlogEditField(10 + i, 0, 20 * i, text)).ToArray();

    public bool SetEditText(HamlogEditField field, string text)
    {
        hamlog.ModifyFields![field.Hwnd - 10] = text;
        return true;
    }

    public bool ClickSaveButton(nint modifyWindow) => _confirming = true;

    public IReadOnlyList<HamlogDialogWindow> ListDialogs(nint mainHwnd) => _confirming
        ? [new(3, "#32770", "データの修正", ["QSOデータを修正してよろしいですか？"], [6, 7, 2])]
        : [];

    public bool ClickDialogButton(nint dialog, int controlId)
    {
        hamlog.Log.Add(controlId switch { 6 => "Yes", 7 => "No", _ => "Cancel" });
        if (controlId == 6)
        {
            hamlog.Records[hamlog.ModifyRecordNumber - 1] = hamlog.ModifyFields!.ToArray();
        }

        _confirming = false;
        return true;
    }

    public bool IsWindowEnabled(nint window) => !_confirming;

    public void CloseWindow(nint window) => hamlog.ModifyFields = null;
}

public sealed class HamlogWriteTests
{
    // Payload order: call, date, time, code, grid, qsl, rst_received, rst_sent, frequency, mode,
    // name, qth, remarks1, remarks2.
    internal static readonly string[] QsoLines =
        ["JA1ABC", "2026/03/01", "1458", "100110", "PM95", "J", "579", "559", "7.041", "CW", "Taro", "Tokyo", "rig", "[HTID:ABCDEF]"];

    private static HamlogWriteResult Write(FakeHamlog hamlog, bool confirmSave) =>
        new HamlogCopyDataClient(hamlog).WriteQso(new HamlogCopyDataPayload(QsoLines), confirmSave, @"C:\HAMLOG\Hamlog.hdb");

    [Fact]
    public void SavesTheQsoAndVerifiesTheNewRecord()
    {
        var hamlog = new FakeHamlog();

        var result = Write(hamlog, confirmSave: true);

        Assert.Equal("succeeded", result.Status);
        var record = Assert.Single(hamlog.Records);
        Assert.Equal(["JA1ABC", "26/03/01", "14:58J", "559", "579", "7.041", "CW"], record.Take(7));
    }

    [Fact]
    public void WithoutConfirmSaveOnlyEntersTheFields()
    {
        var hamlog = new FakeHamlog();

        var result = Write(hamlog, confirmSave: false);

        Assert.Equal("message_sent", result.Status);
        Assert.Empty(hamlog.Records);
        Assert.Equal("JA1ABC", hamlog.Input[0]);
    }

    [Fact]
    public void RstOverwrittenByHamlogIsResentBeforeSaving()
    {
        // HAMLOG puts its default report into both RST fields when the mode is entered after them.
        var hamlog = new FakeHamlog
        {
            AfterInput = (position, input) =>
            {
                if (position == 6)
                {
                    input[3] = input[4] = "599";
                }
            },
        };

        var result = Write(hamlog, confirmSave: true);

        Assert.Equal("succeeded", result.Status);
        Assert.Contains("rst fields resent", result.Message);
        Assert.Equal(["559", "579"], hamlog.Records.Single().Skip(3).Take(2));
    }

    [Fact]
    public void UnrecoverableReadbackMismatchClearsTheInputAndSavesNothing()
    {
        var hamlog = new FakeHamlog
        {
            AfterInput = (position, input) =>
            {
                if (position == 5)
                {
                    input[5] = "7.000";
                }
            },
        };

        var result = Write(hamlog, confirmSave: true);

        Assert.Equal("failed", result.Status);
        Assert.Contains("frequency(sent='7.041' got='7.000')", result.Message);
        Assert.Empty(hamlog.Records);
        Assert.Equal(FakeHamlog.Blank(), hamlog.Input);
    }

    [Fact]
    public void OpenModifyWindowDefersBeforeAnythingIsSent()
    {
        var hamlog = new FakeHamlog { ModifyWindowOpen = true };

        var result = Write(hamlog, confirmSave: true);

        Assert.Equal("deferred", result.Status);
        Assert.Equal(0, hamlog.MessagesReceived);
    }

    [Fact]
    public void MissingRequiredFieldFailsWithoutTouchingHamlog()
    {
        var hamlog = new FakeHamlog();
        var lines = QsoLines.ToArray();
        lines[9] = "";

        var result = new HamlogCopyDataClient(hamlog).WriteQso(new HamlogCopyDataPayload(lines), confirmSave: true);

        Assert.Equal("failed", result.Status);
        Assert.Contains("mode", result.Message);
        Assert.Equal(0, hamlog.MessagesReceived);
    }

    [Fact]
    public void ModifySendsTheChangedFieldsConfirmsAndReadsTheRecordBack()
    {
        var hamlog = new FakeHamlog();
        hamlog.Records.Add(["JA1ABC", "26/03/01", "14:58J", "559", "579", "7.041", "CW", "100110", "PM95", "J", "Taro", "Tokyo", "rig", "[HTID:ABCDEF]"]);
        var before = QsoLines.ToArray();
        before[2] = "14:58J";
        // Grid and name sit at different positions in payload and command order.
        var after = before.ToArray();
        after[4] = "PM96";
        after[10] = "Jiro";

        var result = new HamlogCopyDataClient(hamlog, new FakeModifyWindow(hamlog))
            .ModifyRecord(new HamlogModifyRequest(1, before, after), expectedDatabasePath: @"C:\HAMLOG\Hamlog.hdb");

        Assert.Equal("succeeded", result.Status);
        Assert.Contains("verified by command 119", result.Message);
        // Count, record, open the window, enter the fields, re-read, Yes, read back, count again.
        Assert.Equal(["116", "119", "20", "21", "119", "Yes", "119", "116"], hamlog.Log);
        Assert.Equal(
            ["JA1ABC", "26/03/01", "14:58J", "559", "579", "7.041", "CW", "100110", "PM96", "J", "Jiro", "Tokyo", "rig", "[HTID:ABCDEF]"],
            hamlog.Records.Single());
        Assert.Null(hamlog.ModifyFields);
    }

    [Fact]
    public void UserlistLookupPutsEachReadbackFieldInItsOwnResultField()
    {
        // Every value HAMLOG fills differs, and the rest of the input is blank, so a result field
        // read from any other readback line comes out wrong.
        var hamlog = new FakeHamlog();
        hamlog.Userlist["JA1ABC"] = ["100110", "PM95", "J", "Taro", "Tokyo", "rig", "memo"];

        var lookup = new HamlogCopyDataClient(hamlog).LookupUserlist("ja1abc");

        Assert.Equal("ready", lookup.Status);
        Assert.Equal(new HamlogUserlistLookupResult("JA1ABC", "100110", "PM95", "Taro", "Tokyo", "rig", "memo", "", ""), lookup.Result);
    }
}
