/*
 * Tests how AgentWorker handles leased jobs. A Hamlog write is recorded in a LocalStateStore on
 * state.db, so a job that is leased again is not sent twice. The tests also cover how write
 * results map to tray statuses, which job kinds each binding leases, and how HQSL image jobs are
 * read from a scanned folder. Opening a new store on the same path acts as the agent after a
 * restart. Dispose deletes the temp folder only if some test created it.
 */
using System.Security.Cryptography;

namespace DalriRix.Agent.Tests;

public sealed class WorkerJobsTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "dalririx-jobs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One job shared by every test; the store keys its runs by JobId.
    /// </summary>
    private readonly HamlogWriteJob _job = new("job-1", "lease-1", ConfirmSave: true, HamlogWriteTests.QsoLines);

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    private string StorePath => Path.Combine(_directory, "state.db");

    [Fact]
    public async Task AWrittenJobIsNotSentAgainAfterARestart()
    {
        var hamlog = new FakeHamlog();
        // Each call makes a new client over the same hamlog, so hamlog.Records gathers what every
        // send wrote.
        Func<HamlogWriteResult> send = () => new HamlogCopyDataClient(hamlog).WriteQso(new HamlogCopyDataPayload(_job.Lines), _job.ConfirmSave);

        var first = await AgentWorker.WriteHamlogJobOnceAsync(new LocalStateStore(StorePath), _job, send, CancellationToken.None);
        // A new store on the same file stands for the agent after a restart; the server leases
        // the job again because its result never arrived.
        var again = await AgentWorker.WriteHamlogJobOnceAsync(new LocalStateStore(StorePath), _job, send, CancellationToken.None);

        Assert.Equal("succeeded", first.Status);
        // The second run returns a result equal to the first without sending, which leaves a
        // single record.
        Assert.Equal(first, again);
        Assert.Single(hamlog.Records);
    }

    [Fact]
    public async Task AnInterruptedSendIsReportedUnknownWithoutResending()
    {
        var store = new LocalStateStore(StorePath);
        // A run saved as sending stands for a crash mid-send. The earlier send may or may not have
        // landed, so the worker reports unknown and never calls send.
        await store.SaveHamlogWriteJobRunAsync(new HamlogWriteJobRun(_job.JobId, "sending", _job, "", ""), CancellationToken.None);
        var sent = false;

        var result = await AgentWorker.WriteHamlogJobOnceAsync(store, _job, () =>
        {
            sent = true;
            return HamlogWriteResult.Succeeded("");
        }, CancellationToken.None);

        Assert.Equal("unknown", result.Status);
        Assert.False(sent);
    }

    [Fact]
    public async Task ADeferredJobIsSentWhenLeasedAgain()
    {
        // With Hamlog not running, the write is deferred and nothing is recorded. The retry after
        // it starts therefore sends exactly once.
        var hamlog = new FakeHamlog { Running = false };
        var store = new LocalStateStore(StorePath);
        Func<HamlogWriteResult> send = () => new HamlogCopyDataClient(hamlog).WriteQso(new HamlogCopyDataPayload(_job.Lines), _job.ConfirmSave);

        var deferred = await AgentWorker.WriteHamlogJobOnceAsync(store, _job, send, CancellationToken.None);
        hamlog.Running = true;
        var written = await AgentWorker.WriteHamlogJobOnceAsync(store, _job, send, CancellationToken.None);

        Assert.Equal("deferred", deferred.Status);
        Assert.Equal("succeeded", written.Status);
        Assert.Single(hamlog.Records);
    }

    /// <summary>
    /// Only succeeded maps to hamlog-written and only deferred to waiting; the three other statuses
    /// all need user action.
    /// </summary>
    [Theory]
    [InlineData("succeeded", "hamlog-written")]
    [InlineData("deferred", "waiting")]
    [InlineData("message_sent", "action-required")]
    [InlineData("unknown", "action-required")]
    [InlineData("stale", "action-required")]
    public void HamlogResultsMapToTrayStatuses(string status, string kind)
    {
        var agentStatus = AgentWorker.HamlogJobStatus("交信の書き込み", new HamlogWriteResult(status, "detail"));

        Assert.Equal(kind, agentStatus.Kind);
    }

    [Fact]
    public void LookupOnlyBindingsLeaseLookupsOnlyAndImagesNeedTheServeFlag()
    {
        // A lookup-only role leases just userlist-lookup even with image serving on. The default
        // binding leaves out hqsl-image, and with the flag set all five kinds come back in this
        // order.
        Assert.Equal(["userlist-lookup"], AgentWorker.JobKindsFor(new AgentBinding { Role = "lookup-only", HqslImageServeEnabled = true }));
        Assert.DoesNotContain("hqsl-image", AgentWorker.JobKindsFor(new AgentBinding()));
        Assert.Equal(
            ["hamlog-write", "hamlog-modify", "userlist-lookup", "lotw-upload", "hqsl-image"],
            AgentWorker.JobKindsFor(new AgentBinding { HqslImageServeEnabled = true }));
    }

    [Fact]
    public void HqslImageJobServesTheImageAndNamedMessageOrReportsWhatIsMissing()
    {
        // The temp directory serves as the HQSL folder. The image goes into a receive subfolder
        // and the message into QslMsg.
        var binding = new AgentBinding { HqslFolderScanEnabled = true, HqslImageServeEnabled = true, HqslFolderPath = _directory };
        byte[] image = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        byte[] text = "73!"u8.ToArray();
        WriteOld(Path.Combine(_directory, "受信", "a.jpg"), image);
        WriteOld(Path.Combine(_directory, "QslMsg", "m.txt"), text);
        // The job carries each file's name with its SHA-256, and the image's length, so served
        // bytes can be matched.
        var job = new HqslImageJob("job-2", "lease-2", "receive", "a.jpg", Sha256(image), image.Length, 0, "m.txt", Sha256(text));

        // A null result means the job was served; the bytes come back through the out parameters.
        var found = AgentWorker.ReadHqslImageJob(binding, job, TimeSpan.Zero, CancellationToken.None, out var servedImage, out var servedMessage);
        var noMessage = AgentWorker.ReadHqslImageJob(binding, job with { MessageFileName = "gone.txt" }, TimeSpan.Zero, CancellationToken.None, out _, out _);
        var noImage = AgentWorker.ReadHqslImageJob(binding, job with { FileName = "gone.jpg" }, TimeSpan.Zero, CancellationToken.None, out _, out _);

        Assert.Null(found);
        Assert.Equal(image, servedImage);
        Assert.Equal(text, servedMessage);
        // A missing message or missing image each gives a result with the job's lease token,
        // status not-found, and a message naming which file is absent.
        Assert.Equal(("lease-2", "not-found"), (noMessage!.LeaseToken, noMessage.Status));
        Assert.Contains("message", noMessage.Message);
        Assert.Equal("not-found", noImage!.Status);
        Assert.Contains("image", noImage.Message);
    }

    private static void WriteOld(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        // Sets the last write time an hour back before any read.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
    }

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        // Lower-case hex without dashes, matching how the job's hashes are written.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
