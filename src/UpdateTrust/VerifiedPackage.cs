/*
 * Declares an immutable record with a package's file name, local path, size, SHA-256 string and
 * version.
 */
namespace DalriRix.Agent.UpdateTrust;

internal sealed record VerifiedPackage(string FileName, string LocalPath, long Size, string Sha256, string Version);
