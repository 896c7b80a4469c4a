namespace DalriRix.Agent.UpdateTrust;

/// <summary>
/// A release build embeds its starting root as the manifest resource named below (for example
/// &lt;EmbeddedResource Include="update-root.json" LogicalName="DalriRix.Agent.UpdateTrust.root.json" /&gt;).
/// This repository ships none, so development builds update from the unsigned feed.
/// </summary>
internal static class UpdateTrustBootstrap
{
    public const string RootResourceName = "DalriRix.Agent.UpdateTrust.root.json";

    public static byte[]? LoadEmbeddedRootBytes()
    {
        using var stream = typeof(UpdateTrustBootstrap).Assembly.GetManifestResourceStream(RootResourceName);
        if (stream is null)
        {
            return null;
        }
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Null only when no root is embedded. An embedded root that does not parse throws instead, so
    /// a broken signed build never falls back to the unsigned source.
    /// </summary>
    public static SignedVelopackSource? TryCreateSource(string feedUrl, AgentLogger logger)
    {
        var rootBytes = LoadEmbeddedRootBytes();
        if (rootBytes is null)
        {
            return null;
        }
        var root = UpdateRootMetadata.Parse(rootBytes);
        logger.Detail($"Update signature verification active (embedded root version {root.Version}).");
        return new SignedVelopackSource(feedUrl, root, rootBytes);
    }
}
