/*
 * Tests TqslRunner's upload of an ADIF log. One test builds an executable from the stubs/tqsl
 * project and sets it as the config's TqslPath. It passes a state folder through the
 * TQSL_STUB_STATE environment variable, then uploads the same two-record log twice. The other test
 * checks that a blank location fails before anything reaches disk. Each test instance gets its own
 * temp folder holding config.json, and Dispose removes that folder.
 */
using System.Diagnostics;

namespace DalriRix.Agent.Tests;

public sealed class TqslRunnerTests : IDisposable
{
    /// <summary>
    /// Holds two records, the second with lower-case tags and a four-digit time_on, so both
    /// spellings go through one upload. The first upload must report 2 QSOs.
    /// </summary>
    private const string Adif =
        "<ADIF_VER:5>3.1.4 <EOH>\n" +
        "<CALL:5>JA1AA <QSO_DATE:8>20240101 <TIME_ON:6>120000 <BAND:3>20m <MODE:3>FT8 <EOR>\n" +
        "<call:5>JA1BB <qso_date:8>20240101 <time_on:4>1205 <band:3>20m <mode:2>CW <eor>\n";

    private readonly string _directory = Path.Combine(Path.GetTempPath(), "tqsl-tests-" + Guid.NewGuid().ToString("N"));
    private readonly AgentConfig _config;

    public TqslRunnerTests()
    {
        _config = AgentConfig.LoadOrCreate(Path.Combine(_directory, "config.json"));
    }

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException, so a folder that was never created,
        // or one still in use, does not fail the test.
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    [Fact]
    public async Task UploadsThroughTheTqslStandInThenReportsTheRepeatAsNothingNew()
    {
        _config.TqslPath = BuildTqslStandIn();
        var state = Directory.CreateDirectory(Path.Combine(_directory, "tqsl-state")).FullName;
        // The space in the location checks that each argument reaches the child process whole.
        File.WriteAllText(Path.Combine(state, "locations.txt"), "Home QTH\n");
        // The variable is set for the whole process and never cleared, so child processes started
        // afterwards inherit it by default.
        Environment.SetEnvironmentVariable("TQSL_STUB_STATE", state);
        var runner = new TqslRunner(_config);

        var first = await runner.UploadAdifAsync(Adif, "Home QTH", CancellationToken.None);
        var again = await runner.UploadAdifAsync(Adif, "Home QTH", CancellationToken.None);

        Assert.Equal(("uploaded", (int?)0), (first.Status, first.ExitCode));
        Assert.Contains("2 QSO(s) uploaded", first.Stdout);
        // The repeat comes back failed with exit code 8, yet uploaded.txt still has two lines, so
        // nothing was added a second time.
        Assert.Equal(("failed", (int?)8), (again.Status, again.ExitCode));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(state, "uploaded.txt")).Length);
    }

    [Fact]
    public async Task BlankLocationFailsWithoutWritingAFile()
    {
        var result = await new TqslRunner(_config).UploadAdifAsync(Adif, " ", CancellationToken.None);

        // A null ExitCode shows no process ran. The absent tqsl folder under ConfigDirectory shows
        // the ADIF was never written.
        Assert.Equal(("failed", (int?)null), (result.Status, result.ExitCode));
        Assert.False(Directory.Exists(Path.Combine(_config.ConfigDirectory, "tqsl")));
    }

    /// <summary>Builds stubs/tqsl (a no-op when up to date) and returns its native launcher.</summary>
    private static string BuildTqslStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first directory containing
        // stubs/tqsl/tqsl.csproj; passing the file-system root throws.
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "tqsl", "tqsl.csproj")))
        {
            root = root.Parent ?? throw new InvalidOperationException("stubs/tqsl not found above the test folder.");
        }

        var project = Path.Combine(root.FullName, "stubs", "tqsl");
        using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" --nologo -v q")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // build. On failure that output becomes the assertion message.
        var output = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, output);
        // The path is fixed to the Debug and net10.0 output, so it must change with the project's
        // configuration or target framework.
        return Path.Combine(project, "bin", "Debug", "net10.0", "tqsl");
    }
}
