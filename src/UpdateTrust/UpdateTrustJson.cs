using System.Security.Cryptography;
using System.Text.Json;

namespace DalriRix.Agent.UpdateTrust;

/// <summary>Shared reading of the signed JSON documents (root, signatures, release manifest).</summary>
internal static class UpdateTrustJson
{
    /// <summary>
    /// Any malformed document (bad JSON, a missing or mistyped field, bad base64) is a security
    /// violation: these files are only ever produced by the publisher's tooling.
    /// </summary>
    public static T Read<T>(string what, byte[] bytes, Func<JsonElement, T> read)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return read(document.RootElement);
        }
        catch (Exception ex) when (ex is not UpdateTrustException)
        {
            throw UpdateTrustException.Violation($"{what}の形式が不正: {ex.Message}", ex);
        }
    }

    /// <summary>The type tag keeps a root from being accepted as a manifest and the reverse.</summary>
    public static void RequireHeader(string what, JsonElement element, string type)
    {
        if (element.GetProperty("type").GetString() != type ||
            element.GetProperty("schema").GetInt32() != UpdateTrustConstants.Schema)
        {
            throw UpdateTrustException.Violation($"{what}の type/schema が {type}/{UpdateTrustConstants.Schema} でない。");
        }
    }

    public static string GetRequiredString(this JsonElement element, string name) =>
        element.GetProperty(name).GetString() is { Length: > 0 } text
            ? text
            : throw UpdateTrustException.Violation($"{name} が空。");

    /// <summary>Lower-case hex, the form the manifest's sha256 fields use.</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(bytes));
    }

    public static string ToHex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
}
