/*
 * Signs agent HTTP requests with an ECDSA key. Each call creates a UTC timestamp and a random
 * nonce and hashes the body. These values and the request metadata are joined into one
 * newline-separated string, which is signed with SHA-256. The timestamp, nonce, body hash and
 * Base64 signature are returned.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalriRix.Agent;

sealed class AgentRequestSigner : IAgentRequestSigner, IDisposable
{
    internal const string SigningPrefix = "HAMLOG-AGENT-V1";
    internal const string SigningAlgorithm = "ecdsa-p256";

    readonly ECDsa _key;
    /// <summary>
    /// When this is true, Dispose disposes _key; otherwise the caller keeps ownership of the key.
    /// </summary>
    readonly bool _ownsKey;

    public AgentRequestSigner(ECDsa key, bool ownsKey = false)
    {
        _key = key;
        _ownsKey = ownsKey;
    }

    public string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    public AgentSignatureHeaders Sign(
        string method,
        string path,
        string query,
        string agentId,
        string agentVersion,
        string protocolVersion,
        string capabilities,
        byte[] bodyBytes)
    {
        var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        // The "N" format gives 32 hex digits without dashes. A fresh value on every call means
        // that two identical requests still get different signatures.
        var nonce = Guid.NewGuid().ToString("N");
        // A null body is hashed as an empty one, giving the lowercase hex SHA-256 of zero bytes.
        var bodySha256 = Convert.ToHexStringLower(SHA256.HashData(bodyBytes ?? Array.Empty<byte>()));

        var signingPayload = BuildSigningPayload(
            method, path, query, agentId, agentVersion, protocolVersion, capabilities,
            timestamp, nonce, bodySha256);

        var signature = _key.SignData(Encoding.UTF8.GetBytes(signingPayload), HashAlgorithmName.SHA256);

        return new AgentSignatureHeaders(
            timestamp,
            nonce,
            bodySha256,
            Convert.ToBase64String(signature));
    }

    internal static string BuildSigningPayload(
        string method,
        string path,
        string query,
        string agentId,
        string agentVersion,
        string protocolVersion,
        string capabilities,
        string timestamp,
        string nonce,
        string bodySha256)
    {
        // The field order is fixed, and changing it changes every signature. Nulls become empty
        // strings, and only the method is uppercased, so "get" and "GET" produce the same payload.
        var fields = new[]
        {
            SigningPrefix,
            (method ?? "").ToUpperInvariant(),
            path ?? "",
            query ?? "",
            agentId ?? "",
            agentVersion ?? "",
            protocolVersion ?? "",
            capabilities ?? "",
            timestamp ?? "",
            nonce ?? "",
            bodySha256 ?? ""
        };

        return string.Join('\n', fields);
    }

    public void Dispose()
    {
        if (_ownsKey)
        {
            _key.Dispose();
        }
    }
}
