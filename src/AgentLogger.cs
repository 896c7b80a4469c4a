/*
 * Appends timestamped, level-tagged lines to a per-day file. The folder and the retention are read
 * from the config on each write, so a changed setting takes effect at once. A lock serializes
 * writers, and the first write to a new file name creates the folder and prunes old files. I/O and
 * access errors are swallowed, including those from pruning.
 */
using System.Text;

namespace DalriRix.Agent;

/// <summary>
/// Daily log files (agent-yyyyMMdd.log) in the configured log folder; files older than
/// LogRetentionDays are removed when a new day's file is started.
/// </summary>
internal sealed class AgentLogger
{
    private readonly AgentConfig _config;
    private readonly object _gate = new();
    private string _currentFile = "";

    public AgentLogger(AgentConfig config)
    {
        _config = config;
    }

    public void Info(string message) => Write("INFO", message);

    /// <summary>Written only while detailed logging is on.</summary>
    public void Detail(string message)
    {
        if (_config.DetailedLoggingEnabled)
        {
            Write("DETAIL", message);
        }
    }

    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message} {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}");

    private void Write(string level, string message)
    {
        try
        {
            // This repeats Normalize's default, so a LogDirectory blanked after loading still logs
            // beside the config.
            var folder = string.IsNullOrWhiteSpace(_config.LogDirectory)
                ? Path.Combine(_config.ConfigDirectory, "logs")
                : _config.LogDirectory;
            var now = DateTimeOffset.Now;
            var path = Path.Combine(folder, $"agent-{now:yyyyMMdd}.log");
            lock (_gate)
            {
                // Case-insensitive, so both a new day and a changed folder count as a new file;
                // pruning then runs once per file name, not on every write.
                if (!string.Equals(path, _currentFile, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(folder);
                    _currentFile = path;
                    DeleteExpired(folder, now);
                }

                File.AppendAllText(path, $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never stop the agent.
        }
    }

    private void DeleteExpired(string folder, DateTimeOffset now)
    {
        // Retention is at least one day, so zero or a negative value means one. With 30 days on 31
        // March, the cutoff is midnight on 1 March. Files are judged by their last write time, not
        // by the date in their name.
        var cutoff = now.LocalDateTime.Date.AddDays(-Math.Max(1, _config.LogRetentionDays));
        foreach (var file in Directory.EnumerateFiles(folder, "agent-*.log"))
        {
            if (File.GetLastWriteTime(file) < cutoff)
            {
                File.Delete(file);
            }
        }
    }
}
