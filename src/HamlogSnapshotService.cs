using System.Security.Cryptography;

namespace DalriRix.Agent;

/// <summary>
/// Takes a consistent copy of the binding's Hamlog.hdb: waits until HAMLOG has left the file
/// unchanged for StableFileSeconds (giving up after StableFileTimeoutSeconds), copies it into the
/// snapshot folder and describes the copy. The worker reads only the copy, never HAMLOG's file.
/// </summary>
internal sealed class HamlogSnapshotService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly AgentConfig _config;
    private readonly AgentBinding _binding;
    private readonly string _snapshotDirectory;

    public HamlogSnapshotService(AgentConfig config, AgentBinding binding, string snapshotDirectory)
    {
        _config = config;
        _binding = binding;
        _snapshotDirectory = snapshotDirectory;
    }

    public async Task<HamlogSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken)
    {
        var source = (_binding.HamlogHdbPath ?? "").Trim();
        var stable = TimeSpan.FromSeconds(Math.Max(1, _config.StableFileSeconds));
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(_config.StableFileSeconds, _config.StableFileTimeoutSeconds));
        Directory.CreateDirectory(_snapshotDirectory);
        var snapshotPath = Path.Combine(_snapshotDirectory, "Hamlog.snapshot.hdb");

        var observed = Observe(source);
        var unchangedSince = DateTime.UtcNow;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file last written longer ago than the stable time needs no waiting.
            var settled = DateTime.UtcNow - observed.LastWriteUtc >= stable || DateTime.UtcNow - unchangedSince >= stable;
            if (settled)
            {
                CopyShared(source, snapshotPath);
                // HAMLOG may have written while the copy ran; such a copy is thrown away.
                if (Observe(source) == observed)
                {
                    break;
                }
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"Hamlog.hdb did not stay unchanged for {stable.TotalSeconds:0} s within {_config.StableFileTimeoutSeconds} s: {source}");
            }

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            var current = Observe(source);
            if (current != observed)
            {
                observed = current;
                unchangedSince = DateTime.UtcNow;
            }
        }

        string sha256;
        using (var stream = File.OpenRead(snapshotPath))
        {
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        var header = new HdbReader().ReadHeader(snapshotPath);
        // The layout is the field list as declared in the header, so a HAMLOG version that adds or
        // widens a field gives another hash.
        var layout = string.Join(";", header.Fields.Select(field => $"{field.Name.ToUpperInvariant()}:{field.Length}"));
        var layoutHash = AdifRecordParser.Sha256Hex($"{header.RecordLength}|{layout}");

        return new HamlogSnapshot(
            SourcePath: source,
            SnapshotPath: snapshotPath,
            LocalDatabaseKey: LocalDatabaseKey(_binding, source),
            HdbFileSha256: sha256,
            LayoutHash: layoutHash,
            HeaderRecordCount: header.RecordCount,
            SourceLength: observed.Length,
            SourceLastWriteUtc: observed.LastWriteUtc,
            CreatedAtUtc: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The binding's own database id when it has one; else one derived from the file's full path,
    /// so the same Hamlog.hdb keeps its key across scans.
    /// </summary>
    internal static string LocalDatabaseKey(AgentBinding binding, string source)
    {
        if (!string.IsNullOrWhiteSpace(binding.LocalDatabaseId))
        {
            return binding.LocalDatabaseId.Trim();
        }

        var path = Path.GetFullPath(source).ToLowerInvariant();
        return "hdb-" + AdifRecordParser.Sha256Hex(path)[..16];
    }

    private static (long Length, DateTime LastWriteUtc) Observe(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Hamlog.hdb was not found.", path);
        }

        return (info.Length, info.LastWriteTimeUtc);
    }

    private static void CopyShared(string source, string target)
    {
        // HAMLOG keeps the file open, so it is read with sharing rather than File.Copy.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }
}
