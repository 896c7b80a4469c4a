/*
 * Calls CredReadW, which hands back a pointer to a native credential block. The block is copied
 * into the Credential struct, its blob is decoded as text, and the block is released with
 * CredFree. A blank name, a missing credential, an empty blob or a missing advapi32 entry point
 * all give null.
 */
using System.Runtime.InteropServices;

namespace DalriRix.Agent;

/// <summary>
/// Reads a generic credential's secret from Windows Credential Manager. Where advapi32 does not
/// exist (not Windows), no secret is found.
/// </summary>
internal sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// The Win32 generic credential type; CredRead matches only credentials of this type under the
    /// name.
    /// </summary>
    private const int CredTypeGeneric = 1;

    public string? ReadSecret(string targetName)
    {
        if (string.IsNullOrWhiteSpace(targetName))
        {
            return null;
        }

        try
        {
            // On failure nothing was allocated, so returning here needs no CredFree.
            if (!CredRead(targetName, CredTypeGeneric, 0, out var credentialPtr))
            {
                return null;
            }

            try
            {
                var credential = Marshal.PtrToStructure<Credential>(credentialPtr);
                // An empty blob gives null, not an empty string. Otherwise the byte size is halved
                // into chars, so 10 bytes become 5.
                if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                {
                    return null;
                }

                // Generic credentials written by cmdkey or the Credential Manager UI hold UTF-16.
                return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            finally
            {
                // The block belongs to advapi32 and is freed even when marshalling throws.
                CredFree(credentialPtr);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Sequential marshalling reads fields by position, so this order must match the native
    /// credential layout. Moving a field would misplace CredentialBlob.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }
}
