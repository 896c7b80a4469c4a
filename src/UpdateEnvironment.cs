namespace DalriRix.Agent;

/// <summary>
/// Detects whether the current process is an installed Velopack release.
/// The running executable lives one folder below the install root, which holds Update.exe.
/// </summary>
internal static class UpdateEnvironment
{
    public static bool IsInstalled => InstallRootDirectory is not null;

    /// <summary>
    /// Returns the Velopack install root directory, or null when the app is running
    /// un-installed.
    /// </summary>
    public static string? InstallRootDirectory
    {
        get
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath))
            {
                return null;
            }

            // For an install, the process path is root/version/app.exe, so two parent steps reach
            // the root.
            var versionDirectory = Path.GetDirectoryName(processPath);
            var rootDirectory = versionDirectory is null ? null : Path.GetDirectoryName(versionDirectory);
            // A process at a drive root has no grandparent, so it counts as un-installed.
            if (string.IsNullOrEmpty(rootDirectory))
            {
                return null;
            }

            var updateExe = Path.Combine(rootDirectory, "Update.exe");
            // Only the presence of Update.exe marks an install; each read rechecks the disk.
            return File.Exists(updateExe) ? rootDirectory : null;
        }
    }
}
