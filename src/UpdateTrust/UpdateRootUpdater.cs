/*
 * Walks forward from the current root one version at a time: it fetches the next version's root
 * file and signature file and stops when no next root is published. A candidate is accepted only
 * if it declares exactly the expected version and its bytes pass the root-role threshold checks of
 * both the previous root and the candidate itself. The last accepted root, its raw bytes and
 * whether any step was taken are returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalriRix.Agent.UpdateTrust;

/// <summary>
/// ルート更新の連鎖解決。現行ルート{N}の rootロールで version = N+1 の鍵を検証できたら
/// ルート{N+1}へ進む（上限32版で打ち切り）。
/// </summary>
internal static class UpdateRootUpdater
{
    public static async Task<RootAdvanceResult> AdvanceAsync(
        UpdateRootMetadata currentRoot,
        byte[] currentRootBytes,
        Func<string, long, CancellationToken, Task<byte[]>> fetchRelative,
        CancellationToken cancellationToken)
    {
        var advanced = false;
        var steps = 0;

        while (true)
        {
            var nextVersion = currentRoot.Version + 1;

            var rootBytes = await fetchRelative(
                $"trust/{nextVersion}.root.json",
                262144L,
                cancellationToken).ConfigureAwait(false);
            if (rootBytes is null)
            {
                // 次の版が公開されていない = 最新に到達
                return new RootAdvanceResult(currentRoot, currentRootBytes, advanced);
            }

            // Counted only after a root file is found, so up to 32 advances succeed and a 33rd
            // published version throws.
            steps++;
            if (steps > 32)
            {
                throw new UpdateTrustException(
                    UpdateTrustFailureKind.SecurityViolation,
                    "1回の更新確認で32版を超えるルート更新が要求された。",
                    null);
            }

            var sigBytes = await fetchRelative(
                $"trust/{nextVersion}.root.signatures.json",
                65536L,
                cancellationToken).ConfigureAwait(false);
            if (sigBytes is null)
            {
                throw new UpdateTrustException(
                    UpdateTrustFailureKind.Deferral,
                    $"ルート{nextVersion}の署名ファイルが見つからない（公開途中の可能性）。",
                    null);
            }

            var newRoot = UpdateRootMetadata.Parse(rootBytes);
            if (newRoot.Version != nextVersion)
            {
                throw new UpdateTrustException(
                    UpdateTrustFailureKind.SecurityViolation,
                    $"trust/{nextVersion}.root.json の版が{newRoot.Version}で一致しない。",
                    null);
            }

            var envelope = UpdateSignatureEnvelope.Parse(sigBytes);
            // The old root's role vouches for the new root, and the new root's own role must also
            // meet its threshold over the same bytes.
            UpdateSignatureVerifier.RequireThreshold(
                $"ルート{nextVersion}（旧ルート{currentRoot.Version}のrootロール）",
                currentRoot, currentRoot.RootRole, envelope, rootBytes);
            UpdateSignatureVerifier.RequireThreshold(
                $"ルート{nextVersion}（新ルートのrootロール）",
                newRoot, newRoot.RootRole, envelope, rootBytes);

            // Example: starting at 5 with 6 and 7 published, this loops twice, 8 is missing, and 7
            // is returned with advanced true.
            currentRoot = newRoot;
            currentRootBytes = rootBytes;
            advanced = true;
        }
    }
}
