// PLACEHOLDER (issue: self-update trust). Compiles and lets the tray start; the types are written there.
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace DalriRix.Agent.UpdateTrust;

internal sealed class UpdateTrustException(UpdateTrustFailureKind kind, string message, Exception? inner)
    : Exception(message, inner)
{
    public UpdateTrustFailureKind Kind { get; } = kind;

    public static UpdateTrustException? FindIn(Exception? ex) => ex as UpdateTrustException;
}

internal sealed class UpdateRootMetadata
{
    public long Version => throw new NotImplementedException("UpdateRootMetadata waits for the self-update trust issue.");
    public string RootRole => throw new NotImplementedException("UpdateRootMetadata waits for the self-update trust issue.");
    public static UpdateRootMetadata Parse(byte[] bytes) => throw new NotImplementedException("UpdateRootMetadata waits for the self-update trust issue.");
}

internal sealed record RootAdvanceResult(UpdateRootMetadata Root, byte[] RootBytes, bool Advanced);

internal sealed class UpdateSignatureEnvelope
{
    public static UpdateSignatureEnvelope Parse(byte[] bytes) => throw new NotImplementedException("UpdateSignatureEnvelope waits for the self-update trust issue.");
}

internal static class UpdateSignatureVerifier
{
    public static void RequireThreshold(string label, UpdateRootMetadata root, string role, UpdateSignatureEnvelope envelope, byte[] signedBytes) =>
        throw new NotImplementedException("UpdateSignatureVerifier waits for the self-update trust issue.");
}

internal static class UpdateTrustBootstrap
{
    public static byte[]? LoadEmbeddedRootBytes() => null;

    public static SignedVelopackSource? TryCreateSource(string feedUrl, AgentLogger logger) => null;
}

internal sealed class SignedVelopackSource : IUpdateSource
{
    public bool TryGetVerifiedPackage(string fileName, out VerifiedPackage? package) =>
        throw new NotImplementedException("SignedVelopackSource waits for the self-update trust issue.");

    public static bool VerifyFileStillMatches(VerifiedPackage package) =>
        throw new NotImplementedException("SignedVelopackSource waits for the self-update trust issue.");

    public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null) =>
        throw new NotImplementedException("SignedVelopackSource waits for the self-update trust issue.");

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default) =>
        throw new NotImplementedException("SignedVelopackSource waits for the self-update trust issue.");
}
