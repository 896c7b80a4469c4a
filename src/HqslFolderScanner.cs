using System.Security.Cryptography;

namespace DalriRix.Agent;

/// <summary>
/// Scans the hQSL send/receive folders for jpg and text mail files. Files are hashed in place and
/// never copied or deleted. A file whose size and last-write time are unchanged since its last
/// observation is skipped, so steady state is a directory enumeration plus a metadata lookup per file.
/// </summary>
internal sealed class HqslFolderScanner
{
    public const string OutboxKind = "hqsl-folder-batch";

    // Bounds the per-cycle work for a folder holding many mail files; the remainder is
    // picked up on later cycles.
    internal const int MaxFilesPerCycle = 200;

    private readonly AgentConfig _config;
    private readonly AgentBinding _binding;
    private readonly LocalStateStore _stateStore;
    private readonly AgentLogger _logger;
    private readonly Func<DateTime> _utcNow;

    public HqslFolderScanner(AgentConfig config, LocalStateStore stateStore, AgentLogger logger, AgentBinding? binding = null, Func<DateTime>? utcNow = null)
    {
        _config = config;
        // Without an explicit binding, the scanner works on the config's primary binding.
        _binding = binding ?? config.PrimaryBinding;
        _stateStore = stateStore;
        _logger = logger;
        // The clock is injectable because the settle check below compares against it.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Test seam: invoked after a file is hashed, before its size/mtime are re-checked.</summary>
    internal Action<string>? AfterHash { get; set; }

    private static readonly HqslFolderSpec[] Folders =
    [
        new("送信", "send", "hqsl-image", [".jpg", ".jpeg"]),
        new("受信", "receive", "hqsl-image", [".jpg", ".jpeg"]),

        // QslMsg/ holds the mail bodies; their folder name does not say receive, but the mail is
        // always inbound.
        new("QslMsg", "receive", "hqsl-mail-text", [".txt"])
    ];

    internal static string ResolveFolder(AgentBinding binding, Func<string, bool> directoryExists)
    {
        // A null path counts as empty. An empty result means "not set or missing", and callers
        // test only its Length.
        string folder = (binding.HqslFolderPath ?? string.Empty).Trim();
        if (folder.Length <= 0 || !directoryExists(folder))
        {
            return string.Empty;
        }

        return folder;
    }

    internal static string SuggestFolder(AgentConfig config, Func<string, bool> fileExists)
    {
        string executable = HamlogAutoStarter.ResolveExecutablePath(config, fileExists);
        if (executable.Length <= 0)
        {
            return string.Empty;
        }

        // GetDirectoryName returns null for a root path, which becomes empty here, meaning no
        // suggestion.
        return Path.GetDirectoryName(executable) ?? string.Empty;
    }

    public async Task<int> ScanAsync(CancellationToken cancellationToken)
    {
        if (!_binding.HqslFolderScanEnabled || _binding.IsLookupOnly)
        {
            return 0;
        }

        // `Directory.Exists` follows NTFS folder junctions, so a renamed hQSL folder reached
        // through a junction still scans. The loop only ENUMERATES files — it never follows a
        // file shortcut, never creates/writes/deletes (only hashes), and never executes content.
        string root = ResolveFolder(_binding, Directory.Exists);
        if (root.Length == 0)
        {
            _logger.Detail("hQSL folder scan skipped because the hQSL folder is not set or does not exist.");
            return 0;
        }

        // State is keyed by folder name plus file name, so the same file name under two folders is
        // tracked separately.
        IReadOnlyDictionary<(string FolderKind, string FileName), HqslFileState> known =
            await _stateStore.GetHqslFileStatesAsync(cancellationToken).ConfigureAwait(false);
        // A zero or negative setting still gives a one-second settle.
        TimeSpan settle = TimeSpan.FromSeconds(Math.Max(1, _config.StableFileSeconds));
        List<HqslObservedFile> observed = [];
        int unsettled = 0;

        foreach (HqslFolderSpec spec in Folders)
        {
            string folder = Path.Combine(root, spec.FolderName);
            if (!Directory.Exists(folder))
            {
                continue; // QslMsg/ legitimately does not exist until a message arrives
            }

            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only files actually observed count toward the cap, and the cap spans all three
                // folders in order. Once it is reached, the later folders yield nothing this
                // cycle.
                if (observed.Count >= MaxFilesPerCycle)
                {
                    break;
                }

                if (!spec.Extensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                long size = file.Length;
                DateTime lastWriteUtc = file.LastWriteTimeUtc;
                // The match needs identical ticks. Any mtime change, even without a size change,
                // forces a re-hash.
                if (known.TryGetValue((spec.FolderName, file.Name), out HqslFileState? state)
                    && state.Size == size
                    && state.LastWriteUtcTicks == lastWriteUtc.Ticks)
                {
                    continue; // unchanged since last observation: skip without reading content
                }

                // A file still being written shows a changing mtime. Hashing it would report a
                // partial sha256, so let it settle first.
                if (_utcNow() - lastWriteUtc < settle)
                {
                    unsettled++;
                    continue;
                }

                HqslObservedFile? candidate = await TryObserveAsync(spec, file, size, lastWriteUtc, cancellationToken).ConfigureAwait(false);
                if (candidate is null)
                {
                    unsettled++;
                    continue;
                }

                observed.Add(candidate);
            }
        }

        // Observations are saved only after the whole pass. A cancellation throws before this
        // line, so nothing from that pass is recorded and the next cycle re-hashes.
        await _stateStore.SaveHqslObservationsAsync(_binding.AgentId, observed, cancellationToken).ConfigureAwait(false);

        if (observed.Count > 0)
        {
            _logger.Info($"Queued hQSL folder batch. files={observed.Count}.");
        }

        _logger.Detail($"hQSL folder scan completed. observed={observed.Count}, unsettled={unsettled}.");
        return observed.Count;
    }

    private async Task<HqslObservedFile?> TryObserveAsync(
        HqslFolderSpec spec,
        FileInfo file,
        long size,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            string sha256;

            // The sharing flags let hQSL keep writing, renaming or deleting the file while it is
            // hashed. The check after hashing catches such changes.
            using (FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
                sha256 = Convert.ToHexString(hash).ToLowerInvariant();
            }

            AfterHash?.Invoke(file.FullName);

            // Closes the remaining window: if the hash was computed from bytes that no longer match the
            // size/mtime we committed to, skip rather than send a mismatched sha256.
            file.Refresh();
            if (!file.Exists || file.Length != size || file.LastWriteTimeUtc != lastWriteUtc)
            {
                return null;
            }

            HqslFileObservation fileObservation = new(
                spec.Direction,
                spec.FileKind,
                file.Name,
                HashPath(file.FullName),
                sha256,
                size,
                new DateTimeOffset(lastWriteUtc, TimeSpan.Zero));

            // The stored ticks are the ones the skip check above compares against next cycle.
            return new HqslObservedFile(spec.FolderName, lastWriteUtc.Ticks, fileObservation);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, not the file name or message. Any other
            // exception, including cancellation, propagates.
            _logger.Detail($"hQSL file skipped because it could not be read. folder={spec.FolderName}, error={ex.GetType().Name}.");
            return null;
        }
    }

    private static string HashPath(string path)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private sealed record HqslFolderSpec(string FolderName, string Direction, string FileKind, string[] Extensions);
}

/// <summary>
/// One observed hQSL folder file and the last-write instant that accompanied it, so the observation
/// is recorded under exactly the size/mtime that was hashed.
/// </summary>
internal sealed record HqslObservedFile(string FolderKind, long LastWriteUtcTicks, HqslFileObservation Observation);
