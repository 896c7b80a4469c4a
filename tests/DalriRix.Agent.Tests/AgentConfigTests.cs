/*
 * Checks that AgentConfig survives a save and reload, and that the top-level settings read and
 * write the first entry of Bindings. It also checks that Clone gives an independent copy and that
 * CopyEditableValuesFrom writes the edited values back into the binding objects already in use.
 * Each test instance works in its own temporary folder, which Dispose deletes recursively.
 */
namespace DalriRix.Agent.Tests;

public sealed class AgentConfigTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test instance keeps runs from sharing a config file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalririx-config-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void SavedConfigLoadsBackWithThePrimaryBindingFields()
    {
        var path = Path.Combine(_folder, "config.json");
        var config = AgentConfig.LoadOrCreate(path);
        // LoadOrCreate does not write the file here, so the later load can only read what Save
        // wrote.
        Assert.False(File.Exists(path));

        // Written through the top-level names as SettingsForm does, read from the binding as the
        // workers do.
        config.ServerBaseUrl = "http://127.0.0.1:5000";
        config.AgentId = "agent-1";
        config.HamlogHdbPath = @"C:\HAMLOG\Hamlog.hdb";
        config.WsjtXUdpEnabled = true;
        config.HqslImageSearchPaths = new List<string> { @"D:\hqsl" };
        config.Bindings.Add(new AgentBinding { AgentId = "agent-2", SigningKeyName = "key-2" });
        config.Save();

        var loaded = AgentConfig.LoadOrCreate(path);
        Assert.Equal("http://127.0.0.1:5000", loaded.ServerBaseUrl);
        // Two bindings: the primary one filled through the top-level setters and the agent-2 entry
        // added directly.
        Assert.Equal(2, loaded.Bindings.Count);
        Assert.Same(loaded.Bindings[0], loaded.PrimaryBinding);
        Assert.Equal("agent-1", loaded.PrimaryBinding.AgentId);
        Assert.Equal(@"C:\HAMLOG\Hamlog.hdb", loaded.PrimaryBinding.HamlogHdbPath);
        Assert.True(loaded.PrimaryBinding.WsjtXUdpEnabled);
        Assert.Equal(new[] { @"D:\hqsl" }, loaded.PrimaryBinding.HqslImageSearchPaths);
        // LogDirectory is never set, so this checks its default: a logs folder beside the config
        // file.
        Assert.Equal(Path.Combine(_folder, "logs"), loaded.LogDirectory);
    }

    [Fact]
    public void PrimaryBindingIsCreatedWhenTheListIsEmpty()
    {
        var config = AgentConfig.LoadOrCreate(Path.Combine(_folder, "config.json"));
        // With the list emptied, the setter below must add a new primary binding instead of
        // failing.
        config.Bindings.Clear();

        config.HamlogHdbPath = "a.hdb";

        Assert.Single(config.Bindings);
        Assert.Equal("a.hdb", config.Bindings[0].HamlogHdbPath);
    }

    [Fact]
    public void CloneIsIndependentAndCopyBackKeepsTheRunningBindingInstances()
    {
        var config = AgentConfig.LoadOrCreate(Path.Combine(_folder, "config.json"));
        config.AgentId = "agent-1";
        var added = new AgentBinding { AgentId = "agent-2", SigningKeyName = "key-2" };
        config.Bindings.Add(added);
        var primary = config.PrimaryBinding;

        var edited = config.Clone();
        edited.ScanIntervalSeconds = 300;
        edited.HamlogHdbPath = "new.hdb";
        edited.Bindings[1].ApproveNextHdbMassChange = true;
        // The original keeps its empty path and untouched flag, so Clone copied the bindings
        // instead of sharing them.
        Assert.Equal("", config.HamlogHdbPath);
        Assert.False(added.ApproveNextHdbMassChange);

        config.CopyEditableValuesFrom(edited);

        // Workers hold these instances, so the new values must land in them.
        Assert.Same(primary, config.PrimaryBinding);
        Assert.Same(added, config.Bindings[1]);
        Assert.Equal("new.hdb", primary.HamlogHdbPath);
        Assert.True(added.ApproveNextHdbMassChange);
        Assert.Equal(300, config.ScanIntervalSeconds);
    }
}
