// STAND-IN for the logbook server (not the real one): just enough of its agent API, with the same
// checks, to run and test the tray agent on this machine. State is held in memory; `--state FILE`
// also keeps it in a JSON file across runs. Bind it to 127.0.0.1 only:
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--state server-state.json]
//
// Every answer carries X-Server-Instance-Id; errors are {"error":"<code>","message":"<text>"}.
// Admin (loopback only, no auth):
//   POST /admin/pairing-codes {"role":"full"|"lookup-only"}  -> {"code","role"}
//   POST /admin/jobs/{kind} {"agentId", ...job fields}       -> {"jobId"}  (and an event to the agent)
//   GET  /admin/dump  -> agents, uploads, jobs with leases and results (image bytes as sha256 + size)
// Agent:
//   POST /api/agent/pair (unsigned) {pairingCode, publicKeyPem, signingAlgorithm, displayName}
//        -> {agentId, serverInstanceId, signingAlgorithm, role}
//   Signed as AgentRequestSigner signs (401 on a bad signature, body hash, timestamp or reused nonce):
//   POST /api/agent/hamlog/import          HamlogImportBatch      -> {"accepted":N}
//   POST /api/agent/wsjt/log-import        WsjtLogImportBatch     -> {"accepted":N}
//   POST /api/agent/wsjt/udp-candidates    WsjtUdpCandidateBatch  -> {"accepted":N}
//   POST /api/agent/hqsl/folder-batch      HqslFolderBatch        -> {"accepted":N}
//   POST /api/agent/jobs/{kind}/lease      {}                     -> {"jobs":[...]}
//   POST /api/agent/jobs/{kind}/{jobId}/result   the kind's result record (409 on a stale lease token)
//   POST /api/agent/jobs/hqsl-image/{jobId}/image {leaseToken, imageBase64, imageSha256,
//        messageBase64, messageSha256}  (422 when a hash differs from the job's)
//   GET  /api/agent/events   text/event-stream: "event: job" when a job is queued, ": ping" every 15 s
// Job kinds: hamlog-write, hamlog-modify, userlist-lookup, lotw-upload, hqsl-image.
// Lookup-only agents may only lease and answer userlist-lookup jobs and may not upload (403).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var log = app.Logger;

// Relaxed escaping keeps Japanese text and PEM '+' readable in the dump and the state file.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
var statePath = app.Configuration["state"];
var state = statePath is not null && File.Exists(statePath)
    ? JsonSerializer.Deserialize<ServerState>(File.ReadAllText(statePath), json)!
    : new ServerState();
var gate = new object();
var seenNonces = new Dictionary<string, DateTimeOffset>();
var listeners = new Dictionary<string, List<Channel<string>>>();
string[] jobKinds = ["hamlog-write", "hamlog-modify", "userlist-lookup", "lotw-upload", "hqsl-image"];
var leaseTime = TimeSpan.FromSeconds(60);
var clockSkew = TimeSpan.FromMinutes(5);

app.Use(async (ctx, next) =>
{
    ctx.Response.OnStarting(() =>
    {
        ctx.Response.Headers["X-Server-Instance-Id"] = state.ServerInstanceId;
        return Task.CompletedTask;
    });
    using (var buffer = new MemoryStream())
    {
        await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted);
        ctx.Items["body"] = buffer.ToArray();
    }
    var path = ctx.Request.Path.Value ?? "";
    IResult? refusal = null;
    if (path.StartsWith("/admin/") && !IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress ?? IPAddress.None))
    {
        refusal = Error(403, "forbidden", "admin calls are taken from loopback only");
    }
    else if (path.StartsWith("/api/agent/") && path != "/api/agent/pair")
    {
        refusal = Verify(ctx);
    }
    if (refusal is not null)
    {
        await refusal.ExecuteAsync(ctx);
        return;
    }
    await next();
});

app.MapPost("/admin/pairing-codes", (HttpContext ctx) =>
{
    var role = Str((Body(ctx) as JsonObject)?["role"]);
    if (role == "") role = "full";
    if (role is not ("full" or "lookup-only")) return Error(400, "invalid_role", "role must be full or lookup-only");
    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
    lock (gate)
    {
        state.PairingCodes[code] = new PairingCode { Role = role, IssuedAtUtc = DateTimeOffset.UtcNow };
        Save();
    }
    log.LogInformation("pairing code {Code} issued ({Role})", code, role);
    return Results.Json(new { code, role }, json);
});

app.MapPost("/admin/jobs/{kind}", (HttpContext ctx, string kind) =>
{
    if (!jobKinds.Contains(kind)) return Error(404, "unknown_job_kind", $"no job kind {kind}");
    if (Body(ctx) is not JsonObject fields) return Error(400, "bad_request", "a JSON object is expected");
    var agentId = Str(fields["agentId"]);
    // The server hands out jobId and leaseToken itself; whatever the caller put there is dropped.
    foreach (var name in new[] { "agentId", "jobId", "leaseToken" }) fields.Remove(name);
    var job = new JobEntry { JobId = Guid.NewGuid().ToString("N"), AgentId = agentId, Kind = kind, Fields = fields, QueuedAtUtc = DateTimeOffset.UtcNow };
    List<Channel<string>> targets;
    lock (gate)
    {
        if (!state.Agents.TryGetValue(agentId, out var agent)) return Error(404, "unknown_agent", $"no agent {agentId}");
        if (!Allowed(agent, kind)) return Error(400, "forbidden_for_role", $"a {agent.Role} agent takes no {kind} jobs");
        state.Jobs.Add(job);
        Save();
        targets = listeners.TryGetValue(agentId, out var list) ? [.. list] : [];
    }
    var message = $"event: job\ndata: {JsonSerializer.Serialize(new { kind })}\n\n";
    foreach (var channel in targets) channel.Writer.TryWrite(message);
    log.LogInformation("job {JobId} ({Kind}) queued for {AgentId}; {Count} event stream(s) told", job.JobId, kind, agentId, targets.Count);
    return Results.Json(new { jobId = job.JobId }, json);
});

app.MapGet("/admin/dump", () =>
{
    lock (gate)
    {
        var dump = new { state.ServerInstanceId, state.PairingCodes, state.Agents, state.Uploads, state.Jobs };
        return Results.Text(JsonSerializer.Serialize(dump, json), "application/json");
    }
});

app.MapPost("/api/agent/pair", (HttpContext ctx) =>
{
    var body = Body(ctx) as JsonObject;
    var code = Str(body?["pairingCode"]).Trim().ToUpperInvariant();
    var pem = Str(body?["publicKeyPem"]);
    if (Str(body?["signingAlgorithm"]) != "ecdsa-p256") return Error(400, "unsupported_algorithm", "signingAlgorithm must be ecdsa-p256");
    try
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        if (key.KeySize != 256) return Error(400, "invalid_public_key", "a P-256 public key is expected");
    }
    catch (Exception ex) when (ex is ArgumentException or CryptographicException)
    {
        return Error(400, "invalid_public_key", "publicKeyPem is not a readable public key");
    }
    AgentEntry agent;
    lock (gate)
    {
        if (!state.PairingCodes.TryGetValue(code, out var pairing)) return Error(404, "invalid_pairing_code", "unknown pairing code");
        if (pairing.UsedByAgentId is not null) return Error(400, "pairing_code_used", "this pairing code has already been used");
        agent = new AgentEntry("agent-" + Guid.NewGuid().ToString("N")[..12], Str(body?["displayName"]), pairing.Role, pem, DateTimeOffset.UtcNow);
        pairing.UsedByAgentId = agent.AgentId;
        state.Agents[agent.AgentId] = agent;
        Save();
    }
    log.LogInformation("agent {AgentId} ({Name}, {Role}) paired", agent.AgentId, agent.DisplayName, agent.Role);
    return Results.Json(new { agentId = agent.AgentId, serverInstanceId = state.ServerInstanceId, signingAlgorithm = "ecdsa-p256", role = agent.Role }, json);
});

// Uploads are keyed as the agent keys its batches, so a resent batch replaces rather than adds.
app.MapPost("/api/agent/hamlog/import", (HttpContext ctx) => Upload(ctx, "changes", (uploads, change, batch) =>
{
    uploads.HamlogChangesReceived++;
    uploads.HamlogRecords[change["record"]?["recordNo"]?.ToJsonString() ?? ""] = change;
    uploads.HamlogLatestProbe = batch["databaseProbe"];
}));
app.MapPost("/api/agent/wsjt/log-import", (HttpContext ctx) => Upload(ctx, "records", (uploads, record, _) =>
    uploads.AdifRecords[Str(record["idempotencyKey"])] = record));
app.MapPost("/api/agent/wsjt/udp-candidates", (HttpContext ctx) => Upload(ctx, "candidates", (uploads, candidate, _) =>
    uploads.UdpCandidates[Str(candidate["idempotencyKey"])] = candidate));
app.MapPost("/api/agent/hqsl/folder-batch", (HttpContext ctx) => Upload(ctx, "files", (uploads, file, _) =>
    uploads.HqslFiles[Str(file["direction"]) + "/" + Str(file["sourceFilename"])] = file));

app.MapPost("/api/agent/jobs/{kind}/lease", (HttpContext ctx, string kind) =>
{
    var agent = AgentOf(ctx);
    if (!jobKinds.Contains(kind)) return Error(404, "unknown_job_kind", $"no job kind {kind}");
    if (!Allowed(agent, kind)) return RoleRefusal(agent, kind);
    var jobs = new JsonArray();
    lock (gate)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var job in state.Jobs.Where(j => j.AgentId == agent.AgentId && j.Kind == kind && j.State != "done" && !(j.LeaseExpiresUtc > now)))
        {
            job.LeaseToken = Guid.NewGuid().ToString("N");
            job.LeaseExpiresUtc = now + leaseTime;
            job.LeaseCount++;
            job.State = "leased";
            var shaped = new JsonObject { ["jobId"] = job.JobId, ["leaseToken"] = job.LeaseToken };
            foreach (var (name, value) in job.Fields) shaped[name] = value?.DeepClone();
            jobs.Add(shaped);
        }
        Save();
    }
    return Results.Json(new { jobs }, json);
});

app.MapPost("/api/agent/jobs/{kind}/{jobId}/result", (HttpContext ctx, string kind, string jobId) =>
{
    var agent = AgentOf(ctx);
    if (!Allowed(agent, kind)) return RoleRefusal(agent, kind);
    if (Body(ctx) is not JsonObject result) return Error(400, "bad_request", "a JSON object is expected");
    lock (gate)
    {
        if (LeasedJob(agent, kind, jobId, result, out var job) is { } refusal) return refusal;
        job.State = "done";
        job.Result = result;
        job.CompletedAtUtc = DateTimeOffset.UtcNow;
        Save();
    }
    log.LogInformation("job {JobId} ({Kind}) result: {Status}", jobId, kind, Str(result["status"]));
    return Results.Json(new { ok = true }, json);
});

app.MapPost("/api/agent/jobs/hqsl-image/{jobId}/image", (HttpContext ctx, string jobId) =>
{
    var agent = AgentOf(ctx);
    if (!Allowed(agent, "hqsl-image")) return RoleRefusal(agent, "hqsl-image");
    if (Body(ctx) is not JsonObject body) return Error(400, "bad_request", "a JSON object is expected");
    byte[] image;
    byte[]? message;
    try
    {
        image = Convert.FromBase64String(Str(body["imageBase64"]));
        message = Str(body["messageBase64"]) is { Length: > 0 } text ? Convert.FromBase64String(text) : null;
    }
    catch (FormatException)
    {
        return Error(400, "bad_request", "imageBase64/messageBase64 is not base64");
    }
    var imageSha = Convert.ToHexStringLower(SHA256.HashData(image));
    var messageSha = message is null ? null : Convert.ToHexStringLower(SHA256.HashData(message));
    lock (gate)
    {
        if (LeasedJob(agent, "hqsl-image", jobId, body, out var job) is { } refusal) return refusal;
        if (!SameHash(imageSha, Str(job.Fields["contentSha256"])) || (Str(body["imageSha256"]) is { Length: > 0 } said && !SameHash(imageSha, said)))
        {
            return Error(422, "image_sha256_mismatch", $"image sha256 {imageSha} does not match the job's");
        }
        if (Str(job.Fields["messageSha256"]) is { Length: > 0 } wanted && (messageSha is null || !SameHash(messageSha, wanted)))
        {
            return Error(422, "message_sha256_mismatch", "the message is missing or its sha256 does not match the job's");
        }
        state.Blobs[jobId + "/image"] = image;
        job.Image = new FileDigest(imageSha, image.Length);
        if (message is not null)
        {
            state.Blobs[jobId + "/message"] = message;
            job.Message = new FileDigest(messageSha!, message.Length);
        }
        job.State = "done";
        job.Result = new JsonObject { ["status"] = "uploaded" };
        job.CompletedAtUtc = DateTimeOffset.UtcNow;
        Save();
    }
    log.LogInformation("job {JobId} (hqsl-image) image {Size} bytes stored", jobId, image.Length);
    return Results.Json(new { ok = true }, json);
});

app.MapGet("/api/agent/events", async (HttpContext ctx) =>
{
    var agent = AgentOf(ctx);
    var channel = Channel.CreateUnbounded<string>();
    lock (gate)
    {
        if (!listeners.TryGetValue(agent.AgentId, out var list)) listeners[agent.AgentId] = list = [];
        list.Add(channel);
    }
    // Stopping the server ends open streams at once instead of waiting out the shutdown timeout.
    using var ended = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    var aborted = ended.Token;
    try
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        await ctx.Response.StartAsync(aborted);
        while (true)
        {
            using var tick = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            tick.CancelAfter(TimeSpan.FromSeconds(15));
            var text = ": ping\n\n";
            try
            {
                // WaitToReadAsync leaves the message in the channel when the ping timer wins.
                if (await channel.Reader.WaitToReadAsync(tick.Token)) channel.Reader.TryRead(out text!);
            }
            catch (OperationCanceledException) when (!aborted.IsCancellationRequested)
            {
            }
            await ctx.Response.WriteAsync(text, aborted);
            await ctx.Response.Body.FlushAsync(aborted);
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        lock (gate) listeners[agent.AgentId].Remove(channel);
    }
});

app.Run();

// Rebuilds the text AgentRequestSigner.BuildSigningPayload signs and checks it with the key
// registered at pairing; null when the request may pass, else the refusal to send.
IResult? Verify(HttpContext ctx)
{
    string Header(string name) => ctx.Request.Headers[name].ToString();
    var agentId = Header("X-Agent-Id");
    var body = (byte[])ctx.Items["body"]!;
    AgentEntry? agent;
    lock (gate) state.Agents.TryGetValue(agentId, out agent);
    // No bearer tokens are issued here, so a call without a signature has nothing else to go on.
    if (Header("X-Agent-Signature") == "") return Refuse(agentId, "signature_required", "this server takes signed requests only");
    if (agent is null) return Refuse(agentId, "unknown_agent", "no paired agent has this X-Agent-Id");
    if (Convert.ToHexStringLower(SHA256.HashData(body)) != Header("X-Agent-Body-Sha256")) return Refuse(agentId, "body_hash_mismatch", "X-Agent-Body-Sha256 does not match the body");
    var timestamp = Header("X-Agent-Timestamp");
    if (!DateTimeOffset.TryParseExact(timestamp, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var signedAt)
        || (DateTimeOffset.UtcNow - signedAt).Duration() > clockSkew)
    {
        return Refuse(agentId, "stale_timestamp", "X-Agent-Timestamp is missing or more than 5 minutes off");
    }
    // The signed path and query are the request target as sent (still escaped), like Uri.AbsolutePath/Query.
    var target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
    var queryAt = target.IndexOf('?');
    var payload = string.Join('\n',
        "HAMLOG-AGENT-V1", ctx.Request.Method.ToUpperInvariant(),
        queryAt < 0 ? target : target[..queryAt], queryAt < 0 ? "" : target[(queryAt + 1)..],
        agentId, Header("X-Agent-Version"), Header("X-Agent-Protocol"), Header("X-Agent-Capabilities"),
        timestamp, Header("X-Agent-Nonce"), Header("X-Agent-Body-Sha256"));
    bool valid;
    try
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(agent.PublicKeyPem);
        valid = key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(Header("X-Agent-Signature")), HashAlgorithmName.SHA256);
    }
    catch (FormatException)
    {
        valid = false;
    }
    if (!valid) return Refuse(agentId, "invalid_signature", "X-Agent-Signature does not verify");
    var nonce = Header("X-Agent-Nonce");
    lock (gate)
    {
        // A nonce must outlive every timestamp that could still pass with it: twice the allowed skew.
        var now = DateTimeOffset.UtcNow;
        foreach (var old in seenNonces.Where(pair => now - pair.Value > 2 * clockSkew + TimeSpan.FromMinutes(1)).Select(pair => pair.Key).ToList()) seenNonces.Remove(old);
        if (nonce == "" || !seenNonces.TryAdd(agentId + " " + nonce, now)) return Refuse(agentId, "nonce_reused", "X-Agent-Nonce is missing or was used before");
    }
    ctx.Items["agent"] = agent;
    return null;
}

IResult Refuse(string agentId, string code, string message)
{
    log.LogWarning("refused a call from {AgentId}: {Code}", agentId, code);
    return Error(401, code, message);
}

IResult Upload(HttpContext ctx, string listName, Action<AgentUploads, JsonObject, JsonObject> store)
{
    var agent = AgentOf(ctx);
    if (!Allowed(agent, "upload")) return RoleRefusal(agent, "upload");
    if (Body(ctx) is not JsonObject batch || batch[listName] is not JsonArray items) return Error(400, "bad_request", $"a batch with a {listName} array is expected");
    lock (gate)
    {
        if (!state.Uploads.TryGetValue(agent.AgentId, out var uploads)) state.Uploads[agent.AgentId] = uploads = new AgentUploads();
        foreach (var item in items.OfType<JsonObject>()) store(uploads, item, batch);
        Save();
    }
    log.LogInformation("{AgentId} uploaded {Count} {List} to {Path}", agent.AgentId, items.Count, listName, ctx.Request.Path);
    return Results.Json(new { accepted = items.Count }, json);
}

// Matching the token (not the clock) decides: a late answer still counts until the job is leased
// again, and a repeated report of the same lease simply lands again. Call under the gate.
IResult? LeasedJob(AgentEntry agent, string kind, string jobId, JsonObject body, out JobEntry job)
{
    job = state.Jobs.FirstOrDefault(j => j.JobId == jobId && j.AgentId == agent.AgentId && j.Kind == kind)!;
    if (job is null) return Error(404, "job_not_found", $"no {kind} job {jobId} for this agent");
    if (job.LeaseToken is null || Str(body["leaseToken"]) != job.LeaseToken) return Error(409, "lease_mismatch", "the lease token is not the job's current lease");
    return null;
}

JsonNode? Body(HttpContext ctx)
{
    try
    {
        return JsonNode.Parse((byte[])ctx.Items["body"]!, nodeOptions);
    }
    catch (JsonException)
    {
        return null;
    }
}

void Save()
{
    if (statePath is not null) File.WriteAllText(statePath, JsonSerializer.Serialize(state, json));
}

static AgentEntry AgentOf(HttpContext ctx) => (AgentEntry)ctx.Items["agent"]!;
static bool Allowed(AgentEntry agent, string action) => agent.Role != "lookup-only" || action == "userlist-lookup";
static IResult RoleRefusal(AgentEntry agent, string action) => Error(403, "forbidden_for_role", $"a {agent.Role} agent may not {action}");
static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
static IResult Error(int status, string code, string message) => Results.Json(new { error = code, message }, statusCode: status);

sealed class ServerState
{
    public string ServerInstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public Dictionary<string, PairingCode> PairingCodes { get; set; } = [];
    public Dictionary<string, AgentEntry> Agents { get; set; } = [];
    public Dictionary<string, AgentUploads> Uploads { get; set; } = [];
    public List<JobEntry> Jobs { get; set; } = [];
    /// <summary>Uploaded image and message bytes by "jobId/image" and "jobId/message"; the dump leaves them out.</summary>
    public Dictionary<string, byte[]> Blobs { get; set; } = [];
}

sealed class PairingCode
{
    public string Role { get; set; } = "";
    public DateTimeOffset IssuedAtUtc { get; set; }
    public string? UsedByAgentId { get; set; }
}

sealed record AgentEntry(string AgentId, string DisplayName, string Role, string PublicKeyPem, DateTimeOffset PairedAtUtc);

sealed class AgentUploads
{
    public int HamlogChangesReceived { get; set; }
    public JsonNode? HamlogLatestProbe { get; set; }
    /// <summary>The latest change per HAMLOG record number (its changeType tells added/updated/deleted).</summary>
    public Dictionary<string, JsonNode> HamlogRecords { get; set; } = [];
    public Dictionary<string, JsonNode> AdifRecords { get; set; } = [];
    public Dictionary<string, JsonNode> UdpCandidates { get; set; } = [];
    /// <summary>By "direction/sourceFilename".</summary>
    public Dictionary<string, JsonNode> HqslFiles { get; set; } = [];
}

sealed class JobEntry
{
    public string JobId { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string State { get; set; } = "queued";
    public JsonObject Fields { get; set; } = [];
    public DateTimeOffset QueuedAtUtc { get; set; }
    public string? LeaseToken { get; set; }
    public DateTimeOffset? LeaseExpiresUtc { get; set; }
    public int LeaseCount { get; set; }
    public JsonObject? Result { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }
    public FileDigest? Image { get; set; }
    public FileDigest? Message { get; set; }
}

sealed record FileDigest(string Sha256, int Size);
