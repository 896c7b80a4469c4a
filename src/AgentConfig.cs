/*
 * Holds the agent's settings, read from and written to a JSON file, with the first binding
 * standing in for the primary logbook. LoadOrCreate reads the file or starts from defaults,
 * records the path and normalizes. Save normalizes again and writes through a temporary file.
 * Clone makes a copy by a JSON round trip, and CopyEditableValuesFrom takes values from such a
 * copy while keeping the existing binding objects alive. The JsonIgnore proxies are never written
 * at top level; their values reach the file only through Bindings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalriRix.Agent;

/// <summary>
/// The agent's settings file (config.json in the store folder). Bindings[0] is the primary
/// logbook; the top-level logbook fields below read and write that binding, so SettingsForm,
/// which edits them on the config, and the workers, which read the binding, see one value.
/// </summary>
internal sealed class AgentConfig
{
    /// <summary>
    /// Save, Clone and LoadOrCreate all use these same options, so a round trip reads back exactly
    /// what was written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultConfigPath => Path.Combine(AgentEnvironment.StoreDirectory, "config.json");

    /// <summary>
    /// Not stored in the file, so LoadOrCreate and Clone set it after deserializing; otherwise the
    /// copy would point at DefaultConfigPath.
    /// </summary>
    [JsonIgnore]
    public string ConfigPath { get; private set; } = DefaultConfigPath;

    /// <summary>
    /// GetDirectoryName gives null for a root path, and the store folder is used instead.
    /// </summary>
    [JsonIgnore]
    public string ConfigDirectory => Path.GetDirectoryName(ConfigPath) ?? AgentEnvironment.StoreDirectory;

    /// <summary>2 = logbooks kept in Bindings.</summary>
    public int ConfigVersion { get; set; } = 2;
    public string ServerBaseUrl { get; set; } = "";
    public string ServerInstanceId { get; set; } = "";
    /// <summary>
    /// A file holding an explicit null can leave this null; PrimaryBinding restores an empty list
    /// before use.
    /// </summary>
    public List<AgentBinding> Bindings { get; set; } = new();

    public bool BrowserTunnelEnabled { get; set; }
    public int BrowserTunnelLocalPort { get; set; } = 8080;
    public bool ServerEventsEnabled { get; set; } = true;
    public int ScanIntervalSeconds { get; set; } = 60;
    public int StableFileSeconds { get; set; } = 3;
    public int StableFileTimeoutSeconds { get; set; } = 60;
    public bool DetailedLoggingEnabled { get; set; }
    public string LogDirectory { get; set; } = "";
    public int LogRetentionDays { get; set; } = 30;
    public string TqslPath { get; set; } = @"C:\Program Files (x86)\TrustedQSL\tqsl.exe";
    public string HamlogExecutablePath { get; set; } = "";
    public bool AutoStartHamlogEnabled { get; set; }
    public bool NotifyHamlogWriteSuccess { get; set; } = true;
    public bool NotifySyncFailure { get; set; } = true;
    public bool NotifyHamlogActionRequired { get; set; } = true;
    public bool NotifyAdifImport { get; set; } = true;
    public bool NotifyLotwUpload { get; set; } = true;
    public bool LaunchAtLoginEnabled { get; set; } = true;
    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>
    /// Reading this changes state: a null or empty Bindings gets one default binding, so the
    /// proxies below and Normalize never see a config without a primary.
    /// </summary>
    [JsonIgnore]
    public AgentBinding PrimaryBinding
    {
        get
        {
            Bindings ??= new List<AgentBinding>();
            if (Bindings.Count == 0)
            {
                Bindings.Add(new AgentBinding());
            }

            return Bindings[0];
        }
    }

    /// <summary>
    /// Each proxy reads and writes Bindings[0] directly, so a value set here is saved once, inside
    /// the binding, and is seen by anything holding that binding instance.
    /// </summary>
    [JsonIgnore] public string AgentId { get => PrimaryBinding.AgentId; set => PrimaryBinding.AgentId = value; }
    [JsonIgnore] public string HamlogHdbPath { get => PrimaryBinding.HamlogHdbPath; set => PrimaryBinding.HamlogHdbPath = value; }
    [JsonIgnore] public string CredentialTarget { get => PrimaryBinding.CredentialTarget; set => PrimaryBinding.CredentialTarget = value; }
    [JsonIgnore] public string WsjtXLogPath { get => PrimaryBinding.WsjtXLogPath; set => PrimaryBinding.WsjtXLogPath = value; }
    [JsonIgnore] public string JtAlertAdifLogPath { get => PrimaryBinding.JtAlertAdifLogPath; set => PrimaryBinding.JtAlertAdifLogPath = value; }
    [JsonIgnore] public bool WsjtXUdpEnabled { get => PrimaryBinding.WsjtXUdpEnabled; set => PrimaryBinding.WsjtXUdpEnabled = value; }
    [JsonIgnore] public string WsjtXUdpBindAddress { get => PrimaryBinding.WsjtXUdpBindAddress; set => PrimaryBinding.WsjtXUdpBindAddress = value; }
    [JsonIgnore] public int WsjtXUdpPort { get => PrimaryBinding.WsjtXUdpPort; set => PrimaryBinding.WsjtXUdpPort = value; }
    [JsonIgnore] public bool HqslFolderScanEnabled { get => PrimaryBinding.HqslFolderScanEnabled; set => PrimaryBinding.HqslFolderScanEnabled = value; }
    [JsonIgnore] public string HqslFolderPath { get => PrimaryBinding.HqslFolderPath; set => PrimaryBinding.HqslFolderPath = value; }
    [JsonIgnore] public bool HqslImageServeEnabled { get => PrimaryBinding.HqslImageServeEnabled; set => PrimaryBinding.HqslImageServeEnabled = value; }
    [JsonIgnore] public List<string> HqslImageSearchPaths { get => PrimaryBinding.HqslImageSearchPaths; set => PrimaryBinding.HqslImageSearchPaths = value; }

    public static AgentConfig LoadOrCreateDefault() => LoadOrCreate(DefaultConfigPath);

    /// <summary>A missing file gives the defaults; nothing is written until Save.</summary>
    internal static AgentConfig LoadOrCreate(string path)
    {
        // A file whose JSON is the literal null also gives defaults; malformed JSON throws
        // JsonException to the caller.
        var config = File.Exists(path)
            ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), JsonOptions) ?? new AgentConfig()
            : new AgentConfig();
        // Set before Normalize, because the default LogDirectory is derived from ConfigDirectory.
        config.ConfigPath = path;
        config.Normalize();
        return config;
    }

    public void Save()
    {
        // Normalizing first means the written file always has a primary binding and a log folder.
        Normalize();
        Directory.CreateDirectory(ConfigDirectory);
        // Written beside the target first, so a crash mid-write never leaves a half file.
        var temp = ConfigPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        // File.Replace needs an existing destination, so the first save moves the temporary file
        // into place instead; no backup copy is kept.
        if (File.Exists(ConfigPath))
        {
            File.Replace(temp, ConfigPath, null);
        }
        else
        {
            File.Move(temp, ConfigPath);
        }
    }

    public AgentConfig Clone()
    {
        // Only serialized state survives, so the clone's bindings are new instances and ConfigPath
        // must be copied by hand.
        var clone = JsonSerializer.Deserialize<AgentConfig>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;
        clone.ConfigPath = ConfigPath;
        return clone;
    }

    /// <summary>
    /// Every saved value of source. The running workers hold this config's binding instances, so
    /// a binding that is still there (the primary by position, the others by agent id and key
    /// name) takes the new values in place; new ones are added as copies.
    /// </summary>
    public void CopyEditableValuesFrom(AgentConfig source)
    {
        var copy = source.Clone();
        // Taken before the property loop, because that loop replaces Bindings with the clone's
        // list.
        var existing = Bindings.ToList();
        foreach (var property in typeof(AgentConfig).GetProperties())
        {
            // Bindings is among the copied properties, so after this loop the list holds the
            // clone's instances, not the ones the workers use.
            if (property.CanWrite && property.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Length == 0)
            {
                property.SetValue(this, property.GetValue(copy));
            }
        }

        for (var index = 0; index < Bindings.Count; index++)
        {
            var updated = Bindings[index];
            // Index 0 always reuses the old primary, whatever its agent id; the others are matched
            // among the old non-primary bindings by AgentId and SigningKeyName. For example, old
            // [A, B] and new [A2, C]: A takes A2's values and stays first, an unmatched C stays as
            // the clone's copy, and B drops out.
            var kept = index == 0 && existing.Count > 0
                ? existing[0]
                : existing.Skip(1).FirstOrDefault(binding => binding.AgentId == updated.AgentId && binding.SigningKeyName == updated.SigningKeyName);
            if (kept is not null)
            {
                kept.CopyEditableValuesFrom(updated);
                Bindings[index] = kept;
            }
        }
    }

    private void Normalize()
    {
        // The discard only forces the PrimaryBinding getter, so a binding exists before each one
        // is normalized.
        _ = PrimaryBinding;
        foreach (var binding in Bindings)
        {
            binding.Normalize();
        }

        // A blank LogDirectory becomes the logs folder beside the config file.
        if (string.IsNullOrWhiteSpace(LogDirectory))
        {
            LogDirectory = Path.Combine(ConfigDirectory, "logs");
        }
    }
}
