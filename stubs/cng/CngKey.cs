// STAND-IN for Windows CNG key storage (System.Security.Cryptography.CngKey and its parameter
// types), compiled into the agent only when not building on Windows: Mono throws
// NotImplementedException for CngKey. Being in the agent's own namespace, these look-alikes take
// precedence over the System ones in AgentSigningKeyStore, which runs unchanged. A key is a file in
// the user's profile holding the P-256 private scalar; only what AgentSigningKeyStore calls exists.
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace DalriRix.Agent;

internal sealed class CngKey : IDisposable
{
    /// <summary>Where keys are kept, as Windows keeps them per user; tests point it elsewhere.</summary>
    internal static string KeyDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalriRix", "cng-keys");

    private readonly string _keyName;

    private CngKey(string keyName, BigInteger privateKey)
    {
        _keyName = keyName;
        PrivateKey = privateKey;
    }

    /// <summary>The P-256 private scalar, read only by the ECDsaCng stand-in.</summary>
    internal BigInteger PrivateKey { get; }

    public static bool Exists(string keyName) => File.Exists(KeyPath(keyName));

    public static CngKey Open(string keyName)
    {
        var path = KeyPath(keyName);
        if (!File.Exists(path))
        {
            throw new CryptographicException($"Keyset does not exist: {keyName}");
        }

        return new CngKey(keyName, new BigInteger(File.ReadAllText(path).Trim(), 16));
    }

    /// <summary>Like CNG, refuses a name that already has a key instead of replacing it.</summary>
    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256)
        {
            throw new NotSupportedException($"The CNG stand-in only creates ECDSA P-256 keys, not {algorithm.Algorithm}.");
        }

        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(ECDsaCng.Domain, new SecureRandom()));
        var privateKey = ((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D;

        Directory.CreateDirectory(KeyDirectory);
        try
        {
            using var stream = new FileStream(KeyPath(keyName), FileMode.CreateNew, FileAccess.Write);
            var text = Encoding.ASCII.GetBytes(privateKey.ToString(16));
            stream.Write(text, 0, text.Length);
        }
        catch (IOException ex) when (Exists(keyName))
        {
            throw new CryptographicException($"The key already exists: {keyName}", ex);
        }

        return new CngKey(keyName, privateKey);
    }

    public void Delete() => File.Delete(KeyPath(_keyName));

    public void Dispose()
    {
    }

    /// <summary>
    /// Letters, digits, '-' and '.' are kept; any other character becomes '_' and its code, so two
    /// different names never share a file and no name can leave the folder.
    /// </summary>
    private static string KeyPath(string keyName)
    {
        var fileName = new StringBuilder();
        foreach (var c in keyName)
        {
            if (c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '.')
            {
                fileName.Append(c);
            }
            else
            {
                fileName.Append('_').Append(((int)c).ToString("x4"));
            }
        }

        return Path.Combine(KeyDirectory, fileName + ".key");
    }
}

internal sealed class CngAlgorithm
{
    private CngAlgorithm(string algorithm) => Algorithm = algorithm;

    public static CngAlgorithm ECDsaP256 { get; } = new("ECDSA_P256");

    public string Algorithm { get; }
}

internal sealed class CngKeyCreationParameters
{
    public CngKeyUsages KeyUsage { get; set; }

    /// <summary>Kept for the caller; the stand-in never exports a private key whatever it says.</summary>
    public CngExportPolicies ExportPolicy { get; set; }
}

[Flags]
internal enum CngKeyUsages
{
    None = 0,
    Signing = 2,
}

[Flags]
internal enum CngExportPolicies
{
    None = 0,
}
