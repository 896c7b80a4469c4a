/*
 * Registers this agent with a server by posting a JSON body that holds a pairing code, the
 * signer's public key, the signing algorithm name and a display name. It then reads back the agent
 * id and the optional server instance, algorithm and role. Blank input, a non-success HTTP status
 * and a missing or blank agentId all end in exceptions. A successful call returns an
 * AgentPairingResult.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DalriRix.Agent;

sealed class AgentPairingClient
{
    /// <summary>
    /// This is either supplied by the caller or created here, and the class never disposes it.
    /// </summary>
    readonly HttpClient _httpClient;

    public AgentPairingClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<AgentPairingResult> PairAsync(
        string serverBaseUrl,
        string pairingCode,
        string displayName,
        IAgentRequestSigner signer,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(serverBaseUrl))
        {
            throw new InvalidOperationException("サーバURLが指定されていません。");
        }
        if (string.IsNullOrWhiteSpace(pairingCode))
        {
            throw new InvalidOperationException("ペアリングコードが指定されていません。");
        }

        // The pairing code and the display name are trimmed, and a null display name is sent as an
        // empty string.
        var payload = JsonSerializer.Serialize(new
        {
            pairingCode = pairingCode.Trim(),
            publicKeyPem = signer.PublicKeyPem,
            signingAlgorithm = AgentRequestSigner.SigningAlgorithm,
            displayName = (displayName ?? "").Trim()
        });

        var uri = new Uri(new Uri(serverBaseUrl), "/api/agent/pair");

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error response's text can be
        // included in the exception message.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"ペアリングに失敗しました。Server returned {(int)response.StatusCode}: {responseBody}");
        }

        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // GetProperty throws KeyNotFoundException when agentId is absent, while the three optional
        // fields below fall back to empty strings.
        var agentId = root.GetProperty("agentId").GetString() ?? "";
        var serverInstanceId = root.TryGetProperty("serverInstanceId", out var inst) ? (inst.GetString() ?? "") : "";
        var signingAlgorithm = root.TryGetProperty("signingAlgorithm", out var alg) ? (alg.GetString() ?? "") : "";
        var role = root.TryGetProperty("role", out var roleEl) ? (roleEl.GetString() ?? "") : "";
        // A missing or blank role falls back to AgentRoles.Full. The role is then trimmed and
        // lowercased, so " Xyz " becomes "xyz".
        if (string.IsNullOrWhiteSpace(role)) role = AgentRoles.Full;

        if (string.IsNullOrWhiteSpace(agentId))
        {
            throw new InvalidOperationException("サーバ応答にagentIdがありません。");
        }

        return new AgentPairingResult(agentId, serverInstanceId, signingAlgorithm, role.Trim().ToLowerInvariant());
    }
}
