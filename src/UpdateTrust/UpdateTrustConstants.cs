/*
 * Fixed values for update trust documents: the root and manifest type tags, signature algorithm,
 * schema version, app id, channel, runtime and artifact kinds.
 */
namespace DalriRix.Agent.UpdateTrust
{
    internal static class UpdateTrustConstants
    {
        public const string RootType = "dalririx-update-root";
        public const string ManifestType = "dalririx-agent-update-manifest";
        /// <summary>
        /// ECDSA on the P-256 curve with SHA-256, with the signature in IEEE P1363 form: r and s
        /// concatenated at fixed length, 64 bytes for P-256, not DER.
        /// </summary>
        public const string Algorithm = "ecdsa-p256-sha256-p1363";
        public const int Schema = 1;
        public const string AppId = "DalriRixAgent";
        public const string Channel = "win";
        public const string Runtime = "win-x64";
        public const string KindFeed = "velopack-feed";
        public const string KindFull = "velopack-full";
        public const string KindDelta = "velopack-delta";
        public const string KindInstaller = "installer";
        public const string KindPortable = "portable";
    }
}
