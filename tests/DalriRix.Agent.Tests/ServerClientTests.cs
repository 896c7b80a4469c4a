/*
 * Tests ServerClient and AgentPairingClient over a FakeHandler that records every request and
 * answers from a list of delegates, so no network is used. Pairing registers a public key, and
 * later requests are checked to be ECDSA-signed in a form the server can verify. Deleting the key
 * switches the client to the bearer token from the credential store. Other tests cover the
 * capability header per role, the server-instance header check, the mapping of error answers to
 * ServerApiException, the unreachable-since state, request paths and JSON bodies for uploads, and
 * event-stream parsing. Each test uses a uniquely named signing key that Dispose deletes.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalriRix.Agent.Tests;

public sealed class ServerClientTests : IDisposable
{
    private const string InstanceId = "instance-1";
    private readonly string _keyName = "test-key-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The paths asserted below begin at /api/agent, so the path in this base URL does not appear
    /// in requests; the instance id matches the one Answer sends by default.
    /// </summary>
    private readonly AgentConfig _config = new() { ServerBaseUrl = "http://127.0.0.1:5080/ignored/path", ServerInstanceId = InstanceId };
    private readonly FakeCredentialStore _credentials = new();

    static ServerClientTests()
    {
        // Off Windows the agent carries a file-backed stand-in for CNG key storage; its keys go to a
        // temporary folder here instead of the user's profile. (On Windows the type is absent and
        // the test keys live in CNG under unique names, deleted after each test.)
        typeof(AgentSigningKeyStore).Assembly.GetType("DalriRix.Agent.CngKey")
            ?.GetProperty("KeyDirectory", BindingFlags.NonPublic | BindingFlags.Static)
            ?.SetValue(null, Path.Combine(Path.GetTempPath(), "dalririx-test-keys"));
    }

    public ServerClientTests()
    {
        // The binding names the signing key, the agent id sent in headers and the target under
        // which the token is stored, and requests fall back to that token when there is no key.
        _config.PrimaryBinding.SigningKeyName = _keyName;
        _config.PrimaryBinding.AgentId = "agent-1";
        _credentials.Secrets[_config.PrimaryBinding.CredentialTarget] = "token-1";
    }

    public void Dispose() => AgentSigningKeyStore.DeleteKey(_keyName);

    [Fact]
    public async Task RequestsAfterPairingAreSignedWithTheKeySentAtPairing_AndFallBackToTheTokenOnceItIsDeleted()
    {
        string? registeredPem = null;
        // The pairing handler checks the path and the pairing code and keeps the PEM public key
        // the client sent, so signatures can be verified later.
        var pairingServer = new FakeHandler(request =>
        {
            using var document = JsonDocument.Parse(request.Body);
            Assert.Equal("/api/agent/pair", request.Path);
            Assert.Equal("CODE-1", document.RootElement.GetProperty("pairingCode").GetString());
            registeredPem = document.RootElement.GetProperty("publicKeyPem").GetString();
            return Answer(HttpStatusCode.OK, """{"agentId":"agent-1","serverInstanceId":"instance-1","signingAlgorithm":"ecdsa-p256","role":"full"}""");
        });
        // The signer is disposed after pairing, yet the ServerClient below signs with the same
        // named key, as the check against registeredPem shows.
        using (var signer = AgentSigningKeyStore.OpenOrCreate(_keyName))
        {
            var paired = await new AgentPairingClient(new HttpClient(pairingServer)).PairAsync("http://127.0.0.1:5080/", "CODE-1", "shack", signer, default);
            Assert.Equal(new AgentPairingResult("agent-1", InstanceId, "ecdsa-p256", "full"), paired);
        }

        var server = new FakeHandler(_ => Answer(HttpStatusCode.OK, """{"jobs":[{"jobId":"j1","leaseToken":"t1","callsign":"JA1AAA"}]}"""));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);

        var batch = await client.LeaseUserlistLookupJobsAsync(default);

        Assert.Equal(new HamlogUserlistLookupJob("j1", "t1", "JA1AAA"), Assert.Single(batch.Jobs));
        var signed = Assert.Single(server.Requests);
        Assert.Equal("/api/agent/jobs/userlist-lookup/lease", signed.Path);
        Assert.Equal(ServerClient.FullCapabilities, signed.Headers["X-Agent-Capabilities"]);
        // A signed request carries no Authorization header at all.
        Assert.False(signed.Headers.ContainsKey("Authorization"));
        Assert.True(SignatureVerifies(signed, registeredPem!));

        AgentSigningKeyStore.DeleteKey(_keyName);
        Assert.False(AgentSigningKeyStore.KeyExists(_keyName));
        // RefreshSigner makes the client notice that the key is gone, and the next request is
        // authorized with the stored token instead.
        client.RefreshSigner();
        await client.LeaseUserlistLookupJobsAsync(default);

        Assert.Equal("Bearer token-1", server.Requests[1].Headers["Authorization"]);
        Assert.False(server.Requests[1].Headers.ContainsKey("X-Agent-Signature"));
    }

    [Fact]
    public async Task LookupOnlyBindingAnnouncesOnlyTheLookupCapability()
    {
        _config.PrimaryBinding.Role = "lookup-only";
        var server = new FakeHandler(_ => Answer(HttpStatusCode.OK, """{"jobs":[]}"""));

        await new ServerClient(_config, _credentials, _config.PrimaryBinding, server).LeaseUserlistLookupJobsAsync(default);

        Assert.Equal("userlist-lookup", server.Requests[0].Headers["X-Agent-Capabilities"]);
    }

    [Fact]
    public async Task AnswerFromAnotherServerInstanceIsAMismatchEvenWhenItIsAnError()
    {
        // Even with a 401 error body, the differing instance header makes the call throw
        // ServerInstanceMismatchException, which carries the configured id and the received one.
        var server = new FakeHandler(_ => Answer(HttpStatusCode.Unauthorized, """{"error":"unknown_agent","message":"?"}""", instanceId: "instance-2"));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);

        var ex = await Assert.ThrowsAsync<ServerInstanceMismatchException>(() => client.LeaseHamlogWriteJobsAsync(default));

        Assert.Equal((InstanceId, "instance-2"), (ex.Expected, ex.Actual));
    }

    [Fact]
    public async Task ErrorAnswerBecomesServerApiExceptionWithTheServersCode()
    {
        var server = new FakeHandler(_ => Answer((HttpStatusCode)409, """{"error":"lease_mismatch","message":"lease expired"}"""));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);

        var ex = await Assert.ThrowsAsync<ServerApiException>(
            () => client.ReportHamlogModifyJobResultAsync("job 1", new HamlogWriteJobResult("t1", "succeeded", "ok"), default));

        Assert.Equal((409, "lease_mismatch", "lease expired"), (ex.StatusCode, ex.Code, ex.Message));
        // The space in the job id is percent-encoded in the path, and the body holds the lease
        // token, status and message in that order.
        Assert.Equal("/api/agent/jobs/hamlog-modify/job%201/result", server.Requests[0].Path);
        Assert.Equal("""{"leaseToken":"t1","status":"succeeded","message":"ok"}""", Encoding.UTF8.GetString(server.Requests[0].Body));
    }

    [Fact]
    public async Task UnreachableWindowOpensOnAConnectionFailureAndClosesOnAnyAnswer()
    {
        // The first request throws as a connection failure would; the second and every later
        // request gets a 503 with an error body.
        var server = new FakeHandler(
            _ => throw new HttpRequestException("connection refused"),
            _ => Answer(HttpStatusCode.ServiceUnavailable, """{"error":"maintenance","message":"later"}"""));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);
        Assert.Null(client.ServerUnreachableFor);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.LeaseLotwUploadJobsAsync(default));
        Assert.NotNull(client.ServerUnreachableFor);

        // An error answer still shows that the server was reached, so the unreachable window
        // closes.
        await Assert.ThrowsAsync<ServerApiException>(() => client.LeaseLotwUploadJobsAsync(default));
        Assert.Null(client.ServerUnreachableFor);
    }

    [Fact]
    public async Task OutboxPayloadIsPostedAsQueuedToThePathOfItsKind()
    {
        var server = new FakeHandler(_ => Answer(HttpStatusCode.OK, """{"accepted":1}"""));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);
        const string payload = """{"agentId":"agent-1","files":[{"name":"局.png"}]}""";

        await client.UploadOutboxItemAsync(new OutboxItem(1, "hqsl-folder-batch", payload, 0), default);

        // The kind selects the path, and the payload is posted byte for byte as UTF-8, including
        // the non-ASCII file name.
        Assert.Equal("/api/agent/hqsl/folder-batch", server.Requests[0].Path);
        Assert.Equal(Encoding.UTF8.GetBytes(payload), server.Requests[0].Body);
        // An unknown kind is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadOutboxItemAsync(new OutboxItem(2, "nonsense", "{}", 0), default));
    }

    [Fact]
    public async Task HqslImageIsSentWithItsSha256()
    {
        var server = new FakeHandler(_ => Answer(HttpStatusCode.OK, "{}"));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);
        var image = Encoding.ASCII.GetBytes("abc");
        var job = new HqslImageJob("j1", "t1", "sent", "a.png", "", 3, 100);

        await client.UploadHqslImageAsync(job, image, null, default);

        Assert.Equal("/api/agent/jobs/hqsl-image/j1/image", server.Requests[0].Path);
        // The image goes as base64 with its lowercase hex SHA-256, and the message fields are null
        // because no message was given.
        Assert.Equal(
            """{"leaseToken":"t1","imageBase64":"YWJj","imageSha256":"ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad","messageBase64":null,"messageSha256":null}""",
            Encoding.UTF8.GetString(server.Requests[0].Body));
    }

    [Fact]
    public async Task EventStreamReportsEachEventNameAndSkipsComments()
    {
        // Lines that start with a colon are comments and are skipped, so only the two event names
        // reach the callback.
        var server = new FakeHandler(_ => Answer(HttpStatusCode.OK, ": ping\n\nevent: job\ndata: {\"kind\":\"hamlog-write\"}\n\n: ping\n\nevent: job\ndata: {}\n\n"));
        var client = new ServerClient(_config, _credentials, _config.PrimaryBinding, server);
        var events = new List<string>();

        await client.ListenServerEventsAsync(events.Add, default);

        Assert.Equal(new[] { "job", "job" }, events);
        Assert.Equal("/api/agent/events", server.Requests[0].Path);
    }

    /// <summary>What the server does: rebuild the signed text from the request and check it with the registered key.</summary>
    private static bool SignatureVerifies(CapturedRequest request, string publicKeyPem)
    {
        // The body-hash header must equal the lowercase hex SHA-256 of the body exactly as it was
        // captured.
        var headers = request.Headers;
        using (var sha256 = SHA256.Create())
        {
            Assert.Equal(BitConverter.ToString(sha256.ComputeHash(request.Body)).Replace("-", "").ToLowerInvariant(), headers["X-Agent-Body-Sha256"]);
        }

        // The signed text is rebuilt with the agent's own BuildSigningPayload from the method,
        // path, query and the X-Agent headers, so any of them changed in transit breaks
        // verification.
        var payload = AgentRequestSigner.BuildSigningPayload(
            request.Method, request.Path, request.Query, headers["X-Agent-Id"], headers["X-Agent-Version"], headers["X-Agent-Protocol"],
            headers["X-Agent-Capabilities"], headers["X-Agent-Timestamp"], headers["X-Agent-Nonce"], headers["X-Agent-Body-Sha256"]);
        // A P-256 SubjectPublicKeyInfo ends with the point's X and Y, 32 bytes each.
        var der = Convert.FromBase64String(string.Concat(publicKeyPem.Split('\n').Where(line => !line.StartsWith("-----"))));
        // ECDsaCng resolves to the agent's stand-in off Windows (Mono's ECDsa.Create throws) and to
        // the real class on Windows.
        using var verifier = new ECDsaCng();
        // Only the public point on the P-256 curve is imported; verifying needs no private key.
        verifier.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() }
        });
        // The base64 signature header is checked with SHA-256 over the UTF-8 bytes of the rebuilt
        // text.
        return verifier.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(headers["X-Agent-Signature"]), HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Every answer is JSON and carries X-Server-Instance-Id, which defaults to the configured
    /// instance so that the client accepts it.
    /// </summary>
    private static HttpResponseMessage Answer(HttpStatusCode status, string body, string instanceId = InstanceId)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        response.Headers.Add("X-Server-Instance-Id", instanceId);
        return response;
    }

    private sealed class FakeCredentialStore : ICredentialStore
    {
        public Dictionary<string, string> Secrets { get; } = new();

        /// <summary>
        /// Unknown targets read as null.
        /// </summary>
        public string? ReadSecret(string targetName) => Secrets.TryGetValue(targetName, out var secret) ? secret : null;
    }

    /// <summary>
    /// Query is kept without its leading question mark.
    /// </summary>
    private sealed record CapturedRequest(string Method, string Path, string Query, Dictionary<string, string> Headers, byte[] Body);

    /// <summary>Answers the n-th request with the n-th answer (the last one repeats).</summary>
    private sealed class FakeHandler(params Func<CapturedRequest, HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are kept in arrival order, and tests index into this list to check each one.
        /// </summary>
        public List<CapturedRequest> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering so its bytes can still be checked after the
            // request is done.
            var body = request.Content is null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync();
            // Only request headers are captured, with repeated values joined by commas; content
            // headers such as Content-Type are not included.
            var headers = request.Headers.ToDictionary(header => header.Key, header => string.Join(",", header.Value));
            var captured = new CapturedRequest(request.Method.Method, request.RequestUri!.AbsolutePath, request.RequestUri.Query.TrimStart('?'), headers, body);
            Requests.Add(captured);
            // The index is capped at the last answer: with two answers, the third request also
            // gets the second answer.
            return answers[Math.Min(Requests.Count - 1, answers.Length - 1)](captured);
        }
    }
}
