/*
 * Manages a persisted CNG ECDSA P-256 key under a fixed name, with a suffix added per isolation
 * environment. Each opened or created key is wrapped in an AgentRequestSigner that owns and
 * disposes it. OpenOrCreate reuses an existing key or else creates one that is signing-only and
 * not exportable.
 */
using System.Security.Cryptography;

namespace DalriRix.Agent;

static class AgentSigningKeyStore
{
    internal const string BaseKeyName = "dalririx-agent-signing-key";
    /// <summary>
    /// A suffix "x" gives "dalririx-agent-signing-key-x", and a null suffix gives the base name.
    /// </summary>
    internal static string DefaultKeyName =>
        AgentEnvironment.IsolationSuffix is { } suffix ? $"{BaseKeyName}-{suffix}" : BaseKeyName;

    public static bool KeyExists(string? keyName = null)
    {
        keyName ??= DefaultKeyName;
        return CngKey.Exists(keyName);
    }

    public static AgentRequestSigner? TryOpen(string? keyName = null)
    {
        keyName ??= DefaultKeyName;
        // This returns null instead of letting CngKey.Open throw when the key is absent.
        if (!CngKey.Exists(keyName))
        {
            return null;
        }

        // ECDsaCng takes its own handle to the key, so the opened one is disposed here.
        using var key = CngKey.Open(keyName);
        return new AgentRequestSigner(new ECDsaCng(key), ownsKey: true);
    }

    public static AgentRequestSigner OpenOrCreate(string? keyName = null)
    {
        keyName ??= DefaultKeyName;
        var existing = TryOpen(keyName);
        if (existing is not null)
        {
            return existing;
        }

        // With ExportPolicy None, only the public key can be read, which is what PublicKeyPem
        // exports.
        var parameters = new CngKeyCreationParameters
        {
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None
        };

        using var key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters);
        return new AgentRequestSigner(new ECDsaCng(key), ownsKey: true);
    }

    public static void DeleteKey(string? keyName = null)
    {
        keyName ??= DefaultKeyName;
        if (!CngKey.Exists(keyName))
        {
            return;
        }

        using var key = CngKey.Open(keyName);
        // This removes the persisted key. A later OpenOrCreate creates a new key pair with a
        // different public key.
        key.Delete();
    }
}
