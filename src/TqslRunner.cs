using System.Diagnostics;

namespace DalriRix.Agent;

/// <summary>
/// Runs the external TQSL tool against a temporary ADIF file built from the caller's log text; each
/// call uses the same AgentConfig paths.
/// </summary>
internal sealed class TqslRunner
{
    private readonly AgentConfig _config;

    public TqslRunner(AgentConfig config)
    {
        _config = config;
    }

    public async Task<TqslRunResult> UploadAdifAsync(string adifText, string stationLocation, CancellationToken cancellationToken)
    {
        // Blank location fails before any file or process is created, so nothing is left on disk.
        if (string.IsNullOrWhiteSpace(stationLocation))
        {
            return TqslRunResult.Failed("TQSL station location is required.");
        }

        var tempDirectory = Path.Combine(_config.ConfigDirectory, "tqsl");
        Directory.CreateDirectory(tempDirectory);
        // The time has one-second resolution, so a unique part keeps two uploads in the same second
        // (two logbooks' workers) from writing to the same file.
        var adifPath = Path.Combine(tempDirectory, $"lotw-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.adi");
        await File.WriteAllTextAsync(adifPath, adifText, cancellationToken).ConfigureAwait(false);

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _config.TqslPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-d");
            startInfo.ArgumentList.Add("-u");
            startInfo.ArgumentList.Add("-a");
            startInfo.ArgumentList.Add("compliant");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("update");
            startInfo.ArgumentList.Add("-x");
            startInfo.ArgumentList.Add("-l");
            startInfo.ArgumentList.Add(stationLocation);
            // The file path goes last, after every option; ArgumentList quotes each entry, so spaces
            // in the location or path survive.
            startInfo.ArgumentList.Add(adifPath);

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start TQSL.");
            // Both streams are read before waiting for exit, so a full output pipe cannot stall the
            // child process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

            // Cancelling stops the wait but does not kill the process.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            return TqslRunResult.FromExitCode(process.ExitCode, stdout, stderr);
        }
        finally
        {
            // TQSL has read the file by the time it exits; one still running after a cancelled wait
            // may hold it open, and then the file stays.
            try
            {
                File.Delete(adifPath);
            }
            catch (IOException)
            {
            }
        }
    }
}
