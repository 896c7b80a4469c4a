/*
 * Signs outgoing agent requests. Sign takes the method, path, query, agent metadata and raw body
 * bytes and returns signature headers. PublicKeyPem exposes a public key in PEM form.
 */
namespace DalriRix.Agent
{
    internal interface IAgentRequestSigner
    {
        string PublicKeyPem { get; }
        AgentSignatureHeaders Sign(
            string method,
            string path,
            string query,
            string agentId,
            string agentVersion,
            string protocolVersion,
            string capabilities,
            byte[] bodyBytes);
    }
}
