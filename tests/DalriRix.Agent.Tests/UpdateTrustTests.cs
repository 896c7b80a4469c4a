/*
 * Tests update trust. One part covers a root metadata chain that advances one version at a time,
 * each new root checked against the previous root's keys and threshold. The other covers
 * SignedVelopackSource, which checks a signed manifest before accepting the Velopack feed and its
 * package. Every fetch is served from the in-memory _files map, either through FileHandler or
 * through the delegate in AdvanceFrom, so each test publishes exactly the files it needs and
 * anything else is absent. Keys r1 to r3 sign roots and m1 signs manifests. Expected failures
 * surface as UpdateTrustException, whose Kind separates SecurityViolation from Deferral.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DalriRix.Agent.UpdateTrust;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Velopack;
using Velopack.Logging;

namespace DalriRix.Agent.Tests;

public sealed class UpdateTrustTests : IDisposable
{
    private const string FeedUrl = "http://127.0.0.1/agent/win/";
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("full package bytes");
    /// <summary>
    /// P-256 pairs made once when the class loads and shared by every test. RootJson and Envelope
    /// look ids up here, so an unlisted id throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, AsymmetricCipherKeyPair> KeyPairs =
        new[] { "r1", "r2", "r3", "m1" }.ToDictionary(id => id, _ => NewKey());

    /// <summary>
    /// Maps a path below the feed URL to its bytes. Because FileHandler reads it at request time, a
    /// test can change bytes after publishing and the next request sees the change.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// Package folder given to SignedVelopackSource; the downloads and on-disk packages in these
    /// tests live here.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "update-trust-" + Guid.NewGuid().ToString("N"));

    public UpdateTrustTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task RootChainAdvancesOneStepThenTwoWithKeyRotation()
    {
        var root1 = RootJson(1, ["r1"]);
        var root2 = RootJson(2, ["r2"]);
        // Root 2 carries a signature from r1, the only root key of root 1, and one from r2, its
        // own new root key.
        Publish("trust/2.root.json", root2, "r1", "r2");

        var one = await AdvanceFrom(root1);
        Assert.True(one.Advanced);
        Assert.Equal(2, one.Root.Version);

        var root3 = RootJson(3, ["r3"]);
        Publish("trust/3.root.json", root3, "r2", "r3");
        // Starting again from root 1, the updater now takes two steps. Version 3 is checked
        // against root 2's key r2, since r1 was rotated out, and the exact bytes of root 3 come
        // back as RootBytes.
        var two = await AdvanceFrom(root1);
        Assert.Equal(3, two.Root.Version);
        Assert.Equal(root3, two.RootBytes);
    }

    [Fact]
    public async Task RootWhoseVersionDiffersFromItsPathIsRejected()
    {
        // The file at path 2 declares version 3. A valid r1 signature does not make it acceptable.
        Publish("trust/2.root.json", RootJson(3, ["r1"]), "r1");
        Assert.Equal(UpdateTrustFailureKind.SecurityViolation, (await Assert.ThrowsAsync<UpdateTrustException>(() => AdvanceFrom(RootJson(1, ["r1"])))).Kind);
    }

    [Fact]
    public async Task RootWithoutSignatureFileDefers()
    {
        // Only the root file is published, with no .signatures.json beside it; this counts as a
        // Deferral, not a violation.
        _files["trust/2.root.json"] = RootJson(2, ["r1"]);
        Assert.Equal(UpdateTrustFailureKind.Deferral, (await Assert.ThrowsAsync<UpdateTrustException>(() => AdvanceFrom(RootJson(1, ["r1"])))).Kind);
    }

    [Fact]
    public async Task RootBelowOldThresholdIsRejected()
    {
        // The old root needs two of r1/r2; r1 signing twice counts once and r2 signed other bytes.
        var root2 = RootJson(2, ["r1"]);
        Publish("trust/2.root.json", root2, "r1", "r1", "r2*");
        var error = await Assert.ThrowsAsync<UpdateTrustException>(() => AdvanceFrom(RootJson(1, ["r1", "r2"], rootThreshold: 2)));
        Assert.Equal(UpdateTrustFailureKind.SecurityViolation, error.Kind);
    }

    [Fact]
    public async Task SignedReleaseDownloadsAndTamperingIsDetected()
    {
        PublishRelease();
        var source = NewSource();
        // The feed's one asset is the package that PublishRelease listed in releases.win.json.
        var feed = await source.GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win");
        var asset = Assert.Single(feed.Assets);

        // Velopack downloads to ".partial" and renames after its checksum; the record names the final file.
        var final = Path.Combine(_folder, asset.FileName);
        // The progress callback is ignored; the download lands at the .partial path.
        await source.DownloadReleaseEntry(NullVelopackLogger.Instance, asset, final + ".partial", _ => { });
        File.Move(final + ".partial", final);

        // The lookup is by file name and reports the final path, not the .partial one the download
        // used.
        Assert.True(source.TryGetVerifiedPackage(asset.FileName, out var verified));
        Assert.Equal(final, verified!.LocalPath);
        Assert.True(SignedVelopackSource.VerifyFileStillMatches(verified));
        // The altered content has the same length but a different last byte.
        // VerifyFileStillMatches fails on it, so the check compares content, not size alone.
        File.WriteAllBytes(final, Encoding.UTF8.GetBytes("full package byteZ"));
        Assert.False(SignedVelopackSource.VerifyFileStillMatches(verified));
    }

    [Fact]
    public async Task APackageAlreadyOnDiskIsVerifiedOnlyAgainstThisChecksManifest()
    {
        PublishRelease();
        var source = NewSource();
        var onDisk = Path.Combine(_folder, "DalriRixAgent-2.0.0-full.nupkg");
        File.WriteAllBytes(onDisk, Package);
        // Before any feed check this source has no manifest, so even a matching file on disk is
        // not vouched for.
        Assert.False(source.TryGetVerifiedPackage(Path.GetFileName(onDisk), out _));

        // A second check while the update is pending: Velopack finds the package in its folder and
        // does not download it, so only the signed manifest of this check can vouch for it.
        var asset = (await source.GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win")).Assets[0];
        Assert.True(source.TryGetVerifiedPackage(asset.FileName, out var verified));
        Assert.Equal(onDisk, verified!.LocalPath);

        // This fresh source reads the manifest while the file is still intact, and the file is
        // changed only afterwards. The rejection shows that the file's content at lookup time is
        // what gets checked.
        var altered = NewSource();
        await altered.GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win");
        File.WriteAllBytes(onDisk, Encoding.UTF8.GetBytes("full package byteZ"));
        Assert.False(altered.TryGetVerifiedPackage(asset.FileName, out _));
    }

    /// <summary>
    /// Each case changes one target field of an otherwise valid, m1-signed manifest. The source
    /// asks for UpdateTrustConstants.AppId and channel win, so any changed field is a violation.
    /// </summary>
    [Theory]
    [InlineData("appId", "OtherApp")]
    [InlineData("channel", "osx")]
    [InlineData("runtime", "win-arm64")]
    public async Task ManifestForAnotherTargetIsRejected(string field, string value)
    {
        PublishRelease(field, value);
        await AssertViolation(NewSource().GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win"));
    }

    [Fact]
    public async Task FeedNotMatchingManifestIsRejected()
    {
        PublishRelease();
        // Flipping the low bit turns the leading brace into z and keeps the feed's size, so only
        // the manifest's SHA-256 can catch it.
        _files["releases.win.json"][0] ^= 1;
        await AssertViolation(NewSource().GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win"));
    }

    [Fact]
    public async Task PackageNotMatchingManifestIsDeleted()
    {
        PublishRelease();
        var source = NewSource();
        var asset = (await source.GetReleaseFeed(NullVelopackLogger.Instance, UpdateTrustConstants.AppId, "win")).Assets[0];
        // The server swaps the package after the feed was accepted, keeping the length but
        // changing the last byte.
        _files[asset.FileName] = Encoding.UTF8.GetBytes("full package byteZ");
        var local = Path.Combine(_folder, asset.FileName);

        await AssertViolation(source.DownloadReleaseEntry(NullVelopackLogger.Instance, asset, local, _ => { }));
        // The mismatched download is deleted and never recorded as verified.
        Assert.False(File.Exists(local));
        Assert.False(source.TryGetVerifiedPackage(asset.FileName, out _));
    }

    [Fact]
    public async Task ManualCheckWithoutEmbeddedRootLogsInsteadOfThrowing()
    {
        // Nothing listens on 127.0.0.1:9; the tray's 更新を確認 must only leave a log line.
        var config = AgentConfig.LoadOrCreate(Path.Combine(_folder, "config.json"));
        config.ServerBaseUrl = "http://127.0.0.1:9/";
        using var updater = new AgentUpdater(config, new AgentLogger(config), () => false);

        await updater.CheckNowAsync();

        // A null source shows this build has no embedded root, so the manual check fails early,
        // and CheckNowAsync must only log it.
        Assert.Null(UpdateTrustBootstrap.TryCreateSource(FeedUrl, new AgentLogger(config)));
        var log = string.Concat(Directory.GetFiles(config.LogDirectory).Select(File.ReadAllText));
        Assert.Contains("Manual update check failed.", log);
    }

    private static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(ECNamedCurveTable.GetByName("P-256")), new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static byte[] RootJson(long version, string[] rootKeys, int rootThreshold = 1)
    {
        string Ids(IEnumerable<string> ids) => string.Join(",", ids.Select(id => $"\"{id}\""));
        // Every root lists m1 beside its root keys, each key as base64 DER SubjectPublicKeyInfo,
        // because the manifest role always names m1.
        var keys = string.Join(",", rootKeys.Append("m1").Select(id =>
            $"\"{id}\":\"{Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(KeyPairs[id].Public).GetEncoded())}\""));
        // For example, RootJson(1, ["r1"]) gives version 1 with keys r1 and m1, a root role of r1
        // with threshold 1, and a manifest role of m1 with threshold 1.
        return Encoding.UTF8.GetBytes(
            $"{{\"type\":\"{UpdateTrustConstants.RootType}\",\"schema\":1,\"version\":{version},\"keys\":{{{keys}}}," +
            $"\"roles\":{{\"root\":{{\"keyIds\":[{Ids(rootKeys)}],\"threshold\":{rootThreshold}}},\"manifest\":{{\"keyIds\":[\"m1\"],\"threshold\":1}}}}}}");
    }

    /// <summary>A key id ending in "*" signs other bytes, giving a signature that does not verify.</summary>
    private static byte[] Envelope(byte[] signed, params string[] keyIds) => Encoding.UTF8.GetBytes(
        "{\"signatures\":[" + string.Join(",", keyIds.Select(entry =>
        {
            var id = entry.TrimEnd('*');
            var bytes = entry.EndsWith("*") ? new byte[] { 1 } : signed;
            // PLAIN-ECDSA yields the raw r and s values side by side rather than a DER sequence.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, KeyPairs[id].Private);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return $"{{\"keyId\":\"{id}\",\"algorithm\":\"{UpdateTrustConstants.Algorithm}\",\"signature\":\"{Convert.ToBase64String(signer.GenerateSignature())}\"}}";
        })) + "]}");

    private void Publish(string path, byte[] bytes, params string[] keyIds)
    {
        _files[path] = bytes;
        // The envelope sits beside the file, so trust/2.root.json gets
        // trust/2.root.signatures.json.
        _files[path.Replace(".json", ".signatures.json")] = Envelope(bytes, keyIds);
    }

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Lower-case hex without dashes, the form written into both the feed's SHA256 and the
        // manifest's sha256.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private void PublishRelease(string? field = null, string? value = null)
    {
        const string packageName = "DalriRixAgent-2.0.0-full.nupkg";
        _files[packageName] = Package;
        var feed = Encoding.UTF8.GetBytes(
            $"{{\"Assets\":[{{\"PackageId\":\"DalriRixAgent\",\"Version\":\"2.0.0\",\"Type\":\"Full\",\"FileName\":\"{packageName}\",\"SHA256\":\"{Sha256(Package)}\",\"Size\":{Package.Length}}}]}}");
        _files["releases.win.json"] = feed;
        // The three fields a manifest is matched on; the theory test overwrites one of them.
        var target = new Dictionary<string, string> { ["appId"] = UpdateTrustConstants.AppId, ["channel"] = "win", ["runtime"] = UpdateTrustConstants.Runtime };
        if (field is not null)
        {
            target[field] = value!;
        }
        // Each target pair ends in a comma so that artifacts can follow. The artifacts list the
        // feed and the full package by size and SHA-256.
        var manifest = Encoding.UTF8.GetBytes(
            $"{{\"type\":\"{UpdateTrustConstants.ManifestType}\",\"schema\":1," + string.Concat(target.Select(pair => $"\"{pair.Key}\":\"{pair.Value}\",")) +
            $"\"artifacts\":[{{\"kind\":\"velopack-feed\",\"fileName\":\"releases.win.json\",\"size\":{feed.Length},\"sha256\":\"{Sha256(feed)}\"}}," +
            $"{{\"kind\":\"velopack-full\",\"fileName\":\"{packageName}\",\"version\":\"2.0.0\",\"size\":{Package.Length},\"sha256\":\"{Sha256(Package)}\"}}]}}");
        Publish("releases.win.manifest.json", manifest, "m1");
    }

    private SignedVelopackSource NewSource()
    {
        var root = RootJson(1, ["r1"]);
        // Every source starts from a version 1 root that trusts r1. It fetches through
        // FileHandler, so whatever _files holds when a request is made is what gets served.
        return new SignedVelopackSource(FeedUrl, UpdateRootMetadata.Parse(root), root, new HttpClient(new FileHandler(_files)), _folder);
    }

    /// <summary>
    /// Returns null for any path not in _files, so an unpublished root or signature file reads as
    /// absent.
    /// </summary>
    private Task<RootAdvanceResult> AdvanceFrom(byte[] rootBytes) => UpdateRootUpdater.AdvanceAsync(
        UpdateRootMetadata.Parse(rootBytes), rootBytes,
        (path, _, _) => Task.FromResult(_files.TryGetValue(path, out var bytes) ? bytes : null!), CancellationToken.None);

    private static async Task AssertViolation(Task task) =>
        Assert.Equal(UpdateTrustFailureKind.SecurityViolation, (await Assert.ThrowsAsync<UpdateTrustException>(() => task)).Kind);

    /// <summary>Serves the published files by their path below the feed URL; anything else is 404.</summary>
    private sealed class FileHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Strips the /agent/win/ path of FeedUrl so the remainder is the _files key.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath.Substring("/agent/win/".Length), out var bytes)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
