using Org.BouncyCastle.Security;

namespace DalriRix.Agent.UpdateTrust;

/// <summary>
/// A detached signature file over the exact bytes of a root or manifest:
/// <code>{ "signatures": [ { "keyId": "...", "algorithm": "ecdsa-p256-sha256-p1363", "signature": "&lt;base64 r||s&gt;" } ] }</code>
/// </summary>
internal sealed class UpdateSignatureEnvelope
{
    private UpdateSignatureEnvelope(IReadOnlyList<UpdateSignature> signatures) => Signatures = signatures;

    public IReadOnlyList<UpdateSignature> Signatures { get; }

    public static UpdateSignatureEnvelope Parse(byte[] bytes) => UpdateTrustJson.Read("署名ファイル", bytes, element =>
        new UpdateSignatureEnvelope(element.GetProperty("signatures").EnumerateArray().Select(signature =>
            signature.GetRequiredString("algorithm") == UpdateTrustConstants.Algorithm
                ? new UpdateSignature(signature.GetRequiredString("keyId"), Convert.FromBase64String(signature.GetRequiredString("signature")))
                : throw UpdateTrustException.Violation($"署名アルゴリズム {signature.GetProperty("algorithm")} は扱えない。")).ToList()));
}

internal sealed record UpdateSignature(string KeyId, byte[] Value);

/// <summary>
/// Threshold signature checks. ECDSA runs through BouncyCastle on every platform: net48 has no
/// SubjectPublicKeyInfo import, and under Mono ECDsa.Create and ECDsaCng are not implemented.
/// </summary>
internal static class UpdateSignatureVerifier
{
    public static void RequireThreshold(string label, UpdateRootMetadata root, string role, UpdateSignatureEnvelope envelope, byte[] signedBytes)
    {
        if (!root.Roles.TryGetValue(role, out var trustRole))
        {
            throw UpdateTrustException.Violation($"{label}: ルート{root.Version}にロール {role} がない。");
        }
        // Counted by key id, so repeating one key's signature does not reach a higher threshold.
        var validKeyCount = envelope.Signatures
            .Where(signature => trustRole.KeyIds.Contains(signature.KeyId) && Verify(root, signature, signedBytes))
            .Select(signature => signature.KeyId)
            .Distinct(StringComparer.Ordinal)
            .Count();
        if (validKeyCount < trustRole.Threshold)
        {
            throw UpdateTrustException.Violation(
                $"{label}: ロール {role} の有効な署名が{validKeyCount}件で閾値{trustRole.Threshold}に届かない。");
        }
    }

    private static bool Verify(UpdateRootMetadata root, UpdateSignature signature, byte[] signedBytes)
    {
        if (signature.Value.Length != 64)
        {
            return false;
        }
        var verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, root.Keys[signature.KeyId]);
        verifier.BlockUpdate(signedBytes, 0, signedBytes.Length);
        return verifier.VerifySignature(signature.Value);
    }
}
