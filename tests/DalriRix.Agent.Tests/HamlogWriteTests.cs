namespace DalriRix.Agent.Tests;

/// <summary>
/// Answers WM_COPYDATA commands as Turbo HAMLOG does: input commands 1-14 fill the input window
/// (kept in command order), 16 clears it, 115 reads it back, 116 gives the record count, 18 saves
/// the input as a new record and 119 reads a record by number.
/// </summary>
internal sealed class FakeHamlog : IHamlogCopyDataTransport
{
    private string? _response;

    public bool Running { get; set; } = true;
    public bool ModifyWindowOpen { get; set; }
    public string[] Input { get; private set; } = Blank();
    public List<string[]> Records { get; } = new();
    public int MessagesReceived { get; private set; }

    /// <summary>Called after each input command with its command-order position, so a test can
    /// make HAMLOG change fields the way it does on its own.</summary>
    public Action<int, string[]>? AfterInput { get; set; }

    public bool CanReceiveResponses => true;

    public static string[] Blank() => Enumerable.Repeat("", 14).ToArray();

    public nint FindHamlogWindow() => Running ? 1 : 0;

    public nint SendString(nint hwnd, int commandAndFlags, string text)
    {
        MessagesReceived++;
        var command = commandAndFlags & 0xFFFF;
        if (command is >= 1 and <= 14)
        {
            Input[command - 1] = text;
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

        return 1;
    }

    public nint SendCommand(nint hwnd, int commandAndFlags)
    {
        MessagesReceived++;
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
}
