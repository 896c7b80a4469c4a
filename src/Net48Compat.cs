using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace DalriRix.Agent;

/// <summary>
/// The few newer BCL members the agent calls that net48 lacks and the Polyfill package does not
/// fill, each with the meaning the newer runtime gives it.
/// </summary>
internal static class Net48Compat
{
    private static readonly ConditionalWeakTable<TextBox, StrongBox<string>> Placeholders = new();

    extension(TextBox textBox)
    {
        /// <summary>Kept for the caller; net48's TextBox has no cue banner of its own.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var box) ? box.Value ?? "" : "";
            set => Placeholders.GetOrCreateValue(textBox).Value = value;
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description inside the dialog.</summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }

    extension(StringSplitOptions)
    {
        public static SplitOptionsWithTrim TrimEntries => new(StringSplitOptions.None);
    }

    /// <summary>Split with StringSplitOptions.TrimEntries: each part trimmed, then blanks dropped if asked.</summary>
    public static string[] Split(this string text, char[] separators, SplitOptionsWithTrim options)
    {
        var parts = text.Split(separators).Select(part => part.Trim());
        return (options.Options & StringSplitOptions.RemoveEmptyEntries) != 0
            ? parts.Where(part => part.Length > 0).ToArray()
            : parts.ToArray();
    }

    public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal)
        {
            return text.Replace(oldValue, newValue);
        }

        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return builder.Append(text, start, text.Length - start).ToString();
    }

    public static long ToInt64(this nint value) => value;

    /// <summary>PEM of the public key's SubjectPublicKeyInfo, for the P-256 keys the agent uses.</summary>
    public static string ExportSubjectPublicKeyInfoPem(this ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        // SEQUENCE { SEQUENCE { id-ecPublicKey, prime256v1 }, BIT STRING 04||X||Y }
        byte[] prefix =
        [
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        ];
        var der = prefix.Concat(q.X!).Concat(q.Y!).ToArray();
        var base64 = Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n");
        return $"-----BEGIN PUBLIC KEY-----\n{base64}\n-----END PUBLIC KEY-----";
    }
}

/// <summary>StringSplitOptions with TrimEntries set, which net48's Split does not accept.</summary>
internal readonly record struct SplitOptionsWithTrim(StringSplitOptions Options)
{
    public static SplitOptionsWithTrim operator |(StringSplitOptions left, SplitOptionsWithTrim right) => new(left | right.Options);
}
