/*
 * Tests the WSJT-X paths into the outbox. WsjtLogImporter reads the ADIF log file a piece at a
 * time and queues only complete records. WsjtUdpListener parses UDP datagrams and stores logged
 * QSOs as candidates. The store then queues each candidate as confirmed or pending, depending on
 * whether the log already holds it. Each test gets its own folder, config, primary binding with
 * AgentId agent-1, and a store on state.db. TakeOutboxAsync drains one kind of outbox item, so
 * each check sees only what was queued since the last drain.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DalriRix.Agent.Tests;

public sealed class WsjtImportTests : IDisposable
{
    private const string Header = "WSJT-X ADIF Export<eoh>\n";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wsjt-tests-" + Guid.NewGuid().ToString("N"));
    private readonly AgentConfig _config;
    private readonly AgentBinding _binding;
    private readonly LocalStateStore _store;

    public WsjtImportTests()
    {
        Directory.CreateDirectory(_folder);
        _config = new AgentConfig { LogDirectory = Path.Combine(_folder, "logs") };
        _binding = _config.PrimaryBinding;
        _binding.AgentId = "agent-1";
        _binding.WsjtXLogPath = Path.Combine(_folder, "wsjtx_log.adi");
        _store = new LocalStateStore(Path.Combine(_folder, "state.db"));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The length prefix counts characters: Qso("JA1ÄAA", ...) writes &lt;call:6&gt;, though that
    /// call is 7 bytes in UTF-8.
    /// </summary>
    private static string Qso(string call, string time) =>
        $"<call:{call.Length}>{call} <qso_date:8>20240501 <time_on:6>{time} <band:3>20m <mode:3>FT8 <EOR>\n";

    private void Append(string text) => File.AppendAllText(_binding.WsjtXLogPath, text);

    private Task<AdifImportSummary> ImportAsync() =>
        new WsjtLogImporter(_config, _store, new AgentLogger(_config), _binding).ImportAsync(CancellationToken.None);

    private async Task<List<T>> TakeOutboxAsync<T>(string kind)
    {
        // Reads up to 100 items, keeps those of the given kind and deletes them, so a later call
        // sees only new items. Items of other kinds stay queued.
        var items = (await _store.GetOutboxItemsAsync(100, CancellationToken.None)).Where(item => item.Kind == kind).ToList();
        foreach (var item in items)
        {
            await _store.DeleteOutboxItemAsync(item.Id, CancellationToken.None);
        }

        return items.Select(item => JsonSerializer.Deserialize<T>(item.PayloadJson, ServerJson.Options)!).ToList();
    }

    private Task<List<WsjtLogImportBatch>> TakeLogBatchesAsync() => TakeOutboxAsync<WsjtLogImportBatch>(WsjtLogImporter.OutboxKind);

    [Fact]
    public async Task Import_queues_only_complete_records_not_yet_read()
    {
        Append(Header + Qso("JA1AAA", "010000") + Qso("JA1BBB", "010100"));
        Assert.Equal(new AdifImportSummary(2, ""), await ImportAsync());
        var batch = Assert.Single(await TakeLogBatchesAsync());
        Assert.Equal(("agent-1", "wsjtx-log"), (batch.AgentId, batch.SourceKind));
        var second = batch.Records[1];
        var fileBytes = File.ReadAllBytes(_binding.WsjtXLogPath);
        // SourceOffset and SourceLength point at the record's raw ADIF inside the file bytes;
        // slicing the file must give RawAdif back.
        Assert.Equal(second.RawAdif, Encoding.UTF8.GetString(fileBytes, (int)second.SourceOffset, second.SourceLength));
        Assert.Equal("JA1BBB", second.Call);

        // A third record and the first half of a fourth: only the third goes; the half waits.
        var fourth = Qso("JA1DDD", "010300");
        // fourth[..20] ends right after "<qso_", so the partial record has no EOR yet.
        Append(Qso("JA1CCC", "010200") + fourth[..20]);
        Assert.Equal(new AdifImportSummary(1, "JA1CCC"), await ImportAsync());
        Assert.Equal("JA1CCC", Assert.Single(Assert.Single(await TakeLogBatchesAsync()).Records).Call);

        Append(fourth[20..]);
        Assert.Equal(new AdifImportSummary(1, "JA1DDD"), await ImportAsync());
        // With nothing new, the import returns AdifImportSummary.Empty.
        Assert.Equal(AdifImportSummary.Empty, await ImportAsync());
    }

    [Fact]
    public async Task Import_reads_a_shrunk_or_replaced_file_from_the_start()
    {
        File.WriteAllText(_binding.WsjtXLogPath, Header + Qso("JA1AAA", "010000") + Qso("JA1BBB", "010100"));
        await ImportAsync();

        // The rewritten file is shorter than the last read position, so it is read from the start
        // and only JA2XYZ is counted.
        File.WriteAllText(_binding.WsjtXLogPath, Header + Qso("JA2XYZ", "020000"));
        Assert.Equal(new AdifImportSummary(1, "JA2XYZ"), await ImportAsync());

        // Longer than the old read position, but different first bytes: a new file.
        File.WriteAllText(_binding.WsjtXLogPath, Header + Qso("JA3AAA", "030000") + Qso("JA3BBB", "030100") + Qso("JA3CCC", "030200"));
        // All three records count; none is skipped as already read.
        Assert.Equal(3, (await ImportAsync()).Count);
    }

    private static byte[] Datagram(uint type, params string?[] strings)
    {
        var bytes = new List<byte>();
        // Writes a 32-bit value most significant byte first.
        void UInt32(uint value) => bytes.AddRange([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
        UInt32(0xADBCCBDA);
        UInt32(3);
        UInt32(type);
        foreach (var text in strings)
        {
            // A null string is written as length uint.MaxValue with no bytes after it.
            // ParseLoggedAdif then returns an empty id, as the second assertion shows.
            if (text is null)
            {
                UInt32(uint.MaxValue);
                continue;
            }

            var utf8 = Encoding.UTF8.GetBytes(text);
            // The prefix counts UTF-8 bytes, so the Ä in JA1ÄAA makes that call 7 bytes long.
            UInt32((uint)utf8.Length);
            bytes.AddRange(utf8);
        }

        return bytes.ToArray();
    }

    [Fact]
    public void Parse_reads_logged_adif_and_rejects_other_or_malformed_datagrams()
    {
        var adif = "\n<adif_ver:5>3.1.0\n<programid:6>WSJT-X\n<EOH>\n" + Qso("JA1ÄAA", "010000");
        Assert.Equal(("WSJT-X", adif), WsjtUdpListener.ParseLoggedAdif(Datagram(12, "WSJT-X", adif)));
        Assert.Equal(("", adif), WsjtUdpListener.ParseLoggedAdif(Datagram(12, null, adif)));

        // Rejected here: type 0, a type 12 datagram missing its last 5 bytes, and 12 bytes without
        // the expected leading words.
        Assert.Null(WsjtUdpListener.ParseLoggedAdif(Datagram(0, "WSJT-X")));
        var truncated = Datagram(12, "WSJT-X", adif);
        Assert.Null(WsjtUdpListener.ParseLoggedAdif(truncated.Take(truncated.Length - 5).ToArray()));
        Assert.Null(WsjtUdpListener.ParseLoggedAdif([1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12]));
    }

    [Fact]
    public async Task Listener_keeps_running_after_garbage_and_stores_a_logged_qso()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // Takes the number of a free loopback port, then releases it so the listener can bind
            // there.
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        _binding.WsjtXUdpEnabled = true;
        _binding.WsjtXUdpBindAddress = "127.0.0.1";
        _binding.WsjtXUdpPort = port;
        var woken = new SemaphoreSlim(0);
        // The wake callback releases the semaphore, which the test awaits to learn the logged QSO
        // was stored.
        using var listener = new WsjtUdpListener(_config, _store, new AgentLogger(_config), _binding, () => woken.Release());
        listener.Start();

        using var sender = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, port);
        // A two-byte fragment and a type 1 datagram come first. The test passes only if the
        // listener survives them and still stores the logged QSO.
        await sender.SendAsync([0xDE, 0xAD], 2, target);
        await sender.SendAsync(Datagram(1, "WSJT-X"), Datagram(1, "WSJT-X").Length, target);
        var logged = Datagram(12, "WSJT-X", "<programid:6>WSJT-X<eoh>" + Qso("JA1AAA", "010000"));
        await sender.SendAsync(logged, logged.Length, target);
        Assert.True(await woken.WaitAsync(TimeSpan.FromSeconds(10)));

        // Queuing moves the stored candidate for agent-1 into the outbox and returns how many were
        // queued.
        Assert.Equal(1, await _store.QueueUdpCandidatesAsync("agent-1", CancellationToken.None));
        var batch = Assert.Single(await TakeOutboxAsync<WsjtUdpCandidateBatch>(WsjtUdpListener.OutboxKind));
        var candidate = Assert.Single(batch.Candidates);
        Assert.Equal(("WSJT-X", "JA1AAA"), (candidate.MessageId, candidate.Call));
        // The header with programid is dropped, so RawAdif holds only the record.
        Assert.DoesNotContain("programid", candidate.RawAdif, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Queue_confirms_candidates_already_in_the_log_and_leaves_the_rest_pending()
    {
        Append(Header + Qso("JA1AAA", "010000"));
        await ImportAsync();
        foreach (var call in new[] { "JA1AAA", "JA9ZZZ" })
        {
            // Both candidates share date and time. JA1AAA was imported from the log just above,
            // while JA9ZZZ appears nowhere in it.
            var candidate = AdifRecordParser.CreateWsjtUdpCandidate("WSJT-X", "127.0.0.1:50000", DateTimeOffset.UtcNow, Qso(call, "010000"));
            Assert.True(await _store.SaveWsjtUdpCandidateAsync(candidate, CancellationToken.None));
        }

        Assert.Equal(2, await _store.QueueUdpCandidatesAsync("agent-1", CancellationToken.None));
        var batches = await TakeOutboxAsync<WsjtUdpCandidateBatch>(WsjtUdpListener.OutboxKind);
        // Each candidate arrives in its own batch. Sorting by status keeps the comparison
        // independent of queue order.
        Assert.Equal(
            new[] { ("confirmed", "JA1AAA"), ("pending-log-confirmation", "JA9ZZZ") },
            batches.Select(batch => (batch.Status, Assert.Single(batch.Candidates).Call)).OrderBy(pair => pair.Status));

        // Queued candidates are not sent twice.
        Assert.Equal(0, await _store.QueueUdpCandidatesAsync("agent-1", CancellationToken.None));
    }
}
