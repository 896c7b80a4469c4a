using System.Text.Json;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DalriRix.Agent.UpdateTrust;

/// <summary>
/// The update trust root (the embedded one, then trust/{N}.root.json next to the feed):
/// <code>
/// { "type": "dalririx-update-root", "schema": 1, "version": 1,
///   "keys":  { "&lt;key id&gt;": "&lt;base64 of the key's SubjectPublicKeyInfo DER (P-256)&gt;" },
///   "roles": { "root":     { "keyIds": ["&lt;key id&gt;", ...], "threshold": 1 },
///              "manifest": { "keyIds": ["&lt;key id&gt;", ...], "threshold": 1 } } }
/// </code>
/// The root role signs the next root version; the manifest role signs release manifests.
/// Keys are single-line base64 DER rather than PEM so they sit in JSON without escaped newlines.
/// </summary>
internal sealed class UpdateRootMetadata
{
    private const string RootRoleName = "root";
    private const string ManifestRoleName = "manifest";
    private static readonly ECDomainParameters P256 = new(ECNamedCurveTable.GetByName("P-256"));

    private UpdateRootMetadata(long version, Dictionary<string, ECPublicKeyParameters> keys, Dictionary<string, UpdateTrustRole> roles)
    {
        Version = version;
        Keys = keys;
        Roles = roles;
    }

    public long Version { get; }
    public string RootRole => RootRoleName;
    public string ManifestRole => ManifestRoleName;
    public IReadOnlyDictionary<string, ECPublicKeyParameters> Keys { get; }
    public IReadOnlyDictionary<string, UpdateTrustRole> Roles { get; }

    public static UpdateRootMetadata Parse(byte[] bytes) => UpdateTrustJson.Read("ルート", bytes, element =>
    {
        UpdateTrustJson.RequireHeader("ルート", element, UpdateTrustConstants.RootType);
        var version = element.GetProperty("version").GetInt64();
        if (version < 1)
        {
            throw UpdateTrustException.Violation($"ルートの版 {version} が不正。");
        }

        var keys = new Dictionary<string, ECPublicKeyParameters>(StringComparer.Ordinal);
        var points = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in element.GetProperty("keys").EnumerateObject())
        {
            var key = PublicKeyFactory.CreateKey(Convert.FromBase64String(entry.Value.GetString()!)) as ECPublicKeyParameters;
            if (key is null || !key.Parameters.Curve.Equals(P256.Curve) || !key.Parameters.G.Equals(P256.G))
            {
                throw UpdateTrustException.Violation($"鍵 {entry.Name} が P-256 の公開鍵でない。");
            }
            // One key listed under two ids would let a single signer count twice toward a threshold.
            if (!points.Add(Convert.ToBase64String(key.Q.GetEncoded(false))))
            {
                throw UpdateTrustException.Violation($"鍵 {entry.Name} が別の鍵IDと重複している。");
            }
            keys.Add(entry.Name, key);
        }

        var roles = new Dictionary<string, UpdateTrustRole>(StringComparer.Ordinal);
        var rolesElement = element.GetProperty("roles");
        foreach (var name in new[] { RootRoleName, ManifestRoleName })
        {
            var roleElement = rolesElement.GetProperty(name);
            var keyIds = roleElement.GetProperty("keyIds").EnumerateArray().Select(id => id.GetString()!).ToList();
            var threshold = roleElement.GetProperty("threshold").GetInt32();
            // A threshold the listed keys cannot reach would lock updates out for good, so it is
            // refused here rather than discovered at the first check.
            if (threshold < 1 || threshold > keyIds.Count || keyIds.Distinct().Count() != keyIds.Count || keyIds.Any(id => !keys.ContainsKey(id)))
            {
                throw UpdateTrustException.Violation($"ロール {name} の鍵IDまたは閾値が不正。");
            }
            roles.Add(name, new UpdateTrustRole(keyIds, threshold));
        }
        return new UpdateRootMetadata(version, keys, roles);
    });
}

internal sealed record UpdateTrustRole(IReadOnlyList<string> KeyIds, int Threshold);
