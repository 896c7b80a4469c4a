using System.Security.Cryptography;

namespace DalriRix.Agent;

/// <summary>
/// Serves an hQSL jpg or mail text to the service for the authenticated online viewer.
/// Searches the send or receive folder under the hQSL folder first, then the saved extra folders.
/// A hit is re-verified against the content sha256 the service requested, so a file changed since it
/// was observed is never served under stale metadata. Only plain file names with a supported extension
/// are accepted, so this cannot become a general filesystem reader.
/// </summary>
internal static class HqslImageProvider
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg"];
    private static readonly string[] MessageExtensions = [".txt"];

    // Bounds the recursive search of the user's extra folders: a handful of levels and a
    // per-request directory budget keep a pathological NAS tree from stalling the upload response.
    internal const int MaxSearchDepth = 3;
    internal const int MaxDirectoriesPerRequest = 2000;

    internal static HqslImageResult Read(
        AgentBinding binding,
        HqslImageJob job,
        TimeSpan settle,
        Func<DateTime> utcNow,
        CancellationToken cancellationToken)
    {
        // Serving needs the serve flag and also the same scan gate the folder scanner uses.
        if (!binding.HqslImageServeEnabled || !binding.HqslFolderScanEnabled || binding.IsLookupOnly)
        {
            return HqslImageResult.Failed("disabled");
        }

        if (!IsSafeImageFileName(job.FileName))
        {
            return HqslImageResult.Failed("failed", "unsupported file name");
        }

        // Only the exact, case-sensitive value "send" selects the send folder. Anything else,
        // including null, falls back to the receive folder.
        string primaryFolder = string.Equals(job.Direction, "send", StringComparison.Ordinal)
            ? "送信"
            : "受信";

        HqslImageResult result = ReadVerified(binding, primaryFolder, job.FileName, job.ContentSha256, job.MaxBytes, settle, utcNow, cancellationToken);

        // A supported filename can still hold not-an-image bytes; every hQSL QSO image starts with
        // the JPEG SOI marker (FF D8 FF).
        if (result.Data is not null
            && (result.Data.Length < 3 || result.Data[0] != 0xFF || result.Data[1] != 0xD8 || result.Data[2] != 0xFF))
        {
            return HqslImageResult.Failed("not-jpeg");
        }

        return result;
    }

    internal static HqslImageResult ReadMessage(
        AgentBinding binding,
        HqslImageJob job,
        TimeSpan settle,
        Func<DateTime> utcNow,
        CancellationToken cancellationToken)
    {
        if (!binding.HqslImageServeEnabled || !binding.HqslFolderScanEnabled || binding.IsLookupOnly)
        {
            return HqslImageResult.Failed("disabled");
        }

        // Both the name and the hash are required. Either one empty means no message was asked
        // for.
        if (string.IsNullOrEmpty(job.MessageFileName) || string.IsNullOrEmpty(job.MessageSha256))
        {
            return HqslImageResult.Failed("not-requested");
        }

        if (!IsSafeFileName(job.MessageFileName, MessageExtensions))
        {
            return HqslImageResult.Failed("failed", "unsupported file name");
        }

        // The body always lives in hQSL's QslMsg\ folder.
        return ReadVerified(binding, "QslMsg", job.MessageFileName, job.MessageSha256, job.MessageMaxBytes, settle, utcNow, cancellationToken);
    }

    private static HqslImageResult ReadVerified(
        AgentBinding binding,
        string primaryFolder,
        string fileName,
        string expectedSha256,
        long maxBytesLimit,
        TimeSpan settle,
        Func<DateTime> utcNow,
        CancellationToken cancellationToken)
    {
        // A zero or negative limit means no size cap.
        long maxBytes = maxBytesLimit > 0 ? maxBytesLimit : long.MaxValue;
        // The reported status is the most recent failure reason. A later folder that merely lacks
        // the file does not overwrite an earlier "too-large".
        string failureStatus = "not-found";

        foreach (string directory in CandidateDirectories(binding, primaryFolder))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string path = Path.Combine(directory, fileName);
            FileInfo info;
            try
            {
                info = new FileInfo(path);
                if (!info.Exists)
                {
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                continue;
            }

            if (info.Length > maxBytes)
            {
                failureStatus = "too-large";
                continue;
            }

            // A future mtime gives a negative span, so that file stays "unstable" until the clock
            // passes it.
            if (utcNow() - info.LastWriteTimeUtc < settle)
            {
                // Still being written; serving a partial jpg would upload a corrupt image.
                failureStatus = "unstable";
                continue;
            }

            byte[] data;
            try
            {
                using FileStream stream = new(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

                // A file can grow between the metadata check and open: enforce the cap on the
                // opened stream, not just on metadata.
                if (stream.Length > maxBytes)
                {
                    failureStatus = "too-large";
                    continue;
                }

                // The length is read once. If the file shrinks first, ReadExactly throws
                // EndOfStreamException, which is an IOException and is handled below.
                data = new byte[stream.Length];
                stream.ReadExactly(data);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file was replaced, moved or truncated between the stability gate and the read;
                // the original may still be intact in another folder, so keep scanning the remaining
                // candidates.
                failureStatus = "unstable";
                continue;
            }

            // ToHexString yields upper case, while the scanner sends lower case. The comparison
            // ignores case so the two still match.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The file was rewritten with different content in place. The original may still sit
                // intact in another candidate folder, so keep scanning.
                failureStatus = "content-changed";
                continue;
            }

            return HqslImageResult.Found(data);
        }

        return HqslImageResult.Failed(failureStatus);
    }

    internal static bool IsSafeImageFileName(string name)
    {
        return IsSafeFileName(name, ImageExtensions);
    }

    private static bool IsSafeFileName(string name, string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200)
        {
            return false;
        }

        // This also rejects names like "a..jpg", since any ".." is refused, not only path
        // segments.
        if (name.IndexOfAny(['/', '\\', ':']) >= 0 || name.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // The GetFileName comparison rejects anything that still carries a directory part after
        // the checks above.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(name) != name)
        {
            return false;
        }

        // The extension match ignores case, so ".JPG" is accepted.
        return extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The primary folder first (not searched recursively), then each configured extra folder and its
    /// subfolders up to MaxSearchDepth, bounded by a per-request directory budget and deduped by
    /// resolved full path (case-insensitive). Lazy.
    /// </summary>
    internal static IEnumerable<string> CandidateDirectories(AgentBinding binding, string primaryFolder)
    {
        // Deduping by full path means an extra folder equal to the primary folder is not read
        // twice.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);

        string primaryAnchor = HqslFolderScanner.ResolveFolder(binding, Directory.Exists);
        if (primaryAnchor.Length > 0)
        {
            string primary = Path.Combine(primaryAnchor, primaryFolder);
            // The primary folder is yielded even if it does not exist. The caller's Exists check
            // covers that case.
            if (visited.Add(Path.GetFullPath(primary)))
            {
                yield return primary;
            }
        }

        // One budget is shared by all extra folders, and the primary folder does not consume it.
        int budget = MaxDirectoriesPerRequest;
        foreach (string extra in binding.HqslImageSearchPaths ?? [])
        {
            string anchor = (extra ?? string.Empty).Trim();
            if (anchor.Length == 0 || !Directory.Exists(anchor))
            {
                continue;
            }

            Queue<(string Path, int Depth)> queue = new();
            queue.Enqueue((anchor, 0));
            // The search is breadth-first, so shallower folders are tried first. Depth 3 covers
            // the anchor plus three levels below it.
            while (queue.Count > 0 && budget > 0)
            {
                (string current, int depth) = queue.Dequeue();
                // Checking on dequeue yields a folder reached twice only once, and the budget is
                // spent only on folders actually yielded.
                if (!visited.Add(Path.GetFullPath(current)))
                {
                    continue;
                }

                budget--;
                // Evaluation is lazy: if an earlier candidate matches, the extra folders are never
                // enumerated.
                yield return current;

                if (depth >= MaxSearchDepth)
                {
                    continue;
                }

                string[] children;
                try
                {
                    // An unreadable folder has already been yielded. Only its children are
                    // skipped.
                    children = Directory.GetDirectories(current);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (string child in children)
                {
                    queue.Enqueue((child, depth + 1));
                }
            }
        }
    }
}

internal sealed record HqslImageResult(string Status, string Message, byte[]? Data)
{
    public static HqslImageResult Found(byte[] data) => new("found", "", data);

    public static HqslImageResult Failed(string status, string message = "") => new(status, message, null);
}
