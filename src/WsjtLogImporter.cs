using System.Security.Cryptography;
using System.Text;

namespace DalriRix.Agent;

/// <summary>
/// Tails a binding's WSJT-X log (wsjtx_log.adi) and JTAlert ADIF log: each cycle reads from the
/// stored position, cuts the complete records (ending at &lt;EOR&gt;) and queues them with the new
/// position. A half-written last record stays behind the position until a later cycle sees its
/// &lt;EOR&gt;.
/// </summary>
internal sealed class WsjtLogImporter
{
    public const string OutboxKind = "wsjt-log-import-batch";
    public const string WsjtXSourceKind = "wsjtx-log";
    public const string JtAlertSourceKind = "jtalert-adif";

    // Keeps one upload a modest size when a long log is read for the first time.
    internal const int MaxRecordsPerBatch = 500;

    private const int IdentityPrefixBytes = 1024;

    // One char per byte, so positions found in the decoded text are byte offsets in the file.
    private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

    private readonly LocalStateStore _stateStore;
    private readonly AgentLogger _logger;
    private readonly AgentBinding _binding;

    public WsjtLogImporter(AgentConfig config, LocalStateStore stateStore, AgentLogger logger, AgentBinding binding)
    {
        _stateStore = stateStore;
        _logger = logger;
        _binding = binding;
    }

    public async Task<AdifImportSummary> ImportAsync(CancellationToken cancellationToken)
    {
        if (_binding.IsLookupOnly)
        {
            return AdifImportSummary.Empty;
        }

        var queued = new List<WsjtLogRecord>();
        foreach (var (kind, path) in new[] { (WsjtXSourceKind, _binding.WsjtXLogPath), (JtAlertSourceKind, _binding.JtAlertAdifLogPath) })
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path.Trim()))
            {
                queued.AddRange(await ImportSourceAsync(kind, path.Trim(), cancellationToken).ConfigureAwait(false));
            }
        }

        return queued.Count == 0 ? AdifImportSummary.Empty : new AdifImportSummary(queued.Count, queued.Count == 1 ? queued[0].Call : "");
    }

    private async Task<IReadOnlyList<WsjtLogRecord>> ImportSourceAsync(string kind, string path, CancellationToken cancellationToken)
    {
        var state = await _stateStore.GetWsjtLogStateAsync(kind, path, cancellationToken).ConfigureAwait(false);
        // WSJT-X and JTAlert keep their logs open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var size = stream.Length;
        var lastWriteUtc = File.GetLastWriteTimeUtc(path);
        if (state is not null && state.LastSize == size && state.LastWriteUtc == lastWriteUtc)
        {
            return [];
        }

        // The file identity is the length and SHA-256 of the file's first bytes (up to 1 KiB, which
        // takes in the first record or two). Both programs only append, so these bytes stay the same
        // while the file is the same; a replaced log differs there or is shorter. Creation time is
        // left out: NTFS hands a re-created file the old one's creation time (tunnelling), and Mono
        // reports the status-change time, which moves with every append.
        var sameFile = state is not null && size >= state.LastOffset && PrefixIdentity(stream, state.FileIdentity) == state.FileIdentity;
        var start = sameFile ? state!.LastOffset : 0;
        var identity = ComputeIdentity(stream, Math.Min(size, IdentityPrefixBytes));

        stream.Position = start;
        var bytes = new byte[size - start];
        var count = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        var text = Latin1.GetString(bytes, 0, count);

        var position = 0;
        if (start == 0)
        {
            var headerEnd = text.IndexOf("<eoh>", StringComparison.OrdinalIgnoreCase);
            var firstRecordEnd = text.IndexOf("<eor>", StringComparison.OrdinalIgnoreCase);
            if (headerEnd >= 0 && (firstRecordEnd < 0 || headerEnd < firstRecordEnd))
            {
                position = headerEnd + "<eoh>".Length;
            }
        }

        var records = new List<WsjtLogRecord>();
        int recordEnd;
        while ((recordEnd = text.IndexOf("<eor>", position, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var end = recordEnd + "<eor>".Length;
            while (position < end && char.IsWhiteSpace(text[position]))
            {
                position++;
            }

            var record = AdifRecordParser.CreateWsjtLogRecord(start + position, end - position, Encoding.UTF8.GetString(bytes, position, end - position));
            // A stray <EOR> with no fields is not a QSO.
            if (record.Fields.Count > 0)
            {
                records.Add(record);
            }

            position = end;
        }

        var previousCount = sameFile ? state!.ImportedRecordCount : 0;
        var lastHash = records.Count > 0 ? records[^1].RecordHash : sameFile ? state!.LastCompleteRecordHash : "";
        var newState = new WsjtLogState(kind, path, identity, start + count, lastWriteUtc, start + position, lastHash, previousCount + records.Count);
        var importedAt = DateTimeOffset.UtcNow;
        var batches = records.Chunk(MaxRecordsPerBatch)
            .Select(chunk => new WsjtLogImportBatch(_binding.AgentId, kind, path, identity, importedAt, chunk))
            .ToList();
        await _stateStore.SaveWsjtLogImportAsync(newState, batches, cancellationToken).ConfigureAwait(false);
        if (!sameFile && state is not null)
        {
            _logger.Info($"WSJT log {kind} was replaced or shortened; read again from the start. path={path}");
        }

        _logger.Detail($"WSJT log {kind}: {records.Count} record(s) queued, position {start + position}/{size}. path={path}");
        return records;
    }

    /// <summary>The identity of the file's first bytes, as many as the stored identity covered.</summary>
    private static string PrefixIdentity(Stream stream, string storedIdentity)
    {
        var separator = storedIdentity.IndexOf(':');
        return separator > 0 && long.TryParse(storedIdentity[..separator], out var length) && length <= stream.Length
            ? ComputeIdentity(stream, length)
            : "";
    }

    private static string ComputeIdentity(Stream stream, long length)
    {
        stream.Position = 0;
        var prefix = new byte[length];
        var count = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
        return $"{count}:{Convert.ToHexString(SHA256.HashData(prefix.AsSpan(0, count))).ToLowerInvariant()}";
    }
}
