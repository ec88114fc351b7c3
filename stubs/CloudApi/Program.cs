// Stand-in for the printer agent's cloud, which can't be had here: an in-memory ASP.NET minimal
// API that pairs agents, takes their heartbeats and signs their local capabilities, for local runs
// only. Start: dotnet run --project stubs/CloudApi --urls http://127.0.0.1:5080
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var codes = new ConcurrentDictionary<string, string>();
var agents = new ConcurrentDictionary<string, Agent>();
string Random(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

app.MapPost("/pairings", (PairingRequest request) => { var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)); codes[code] = request.WorkspaceId; return new { code }; });
// A code is spent by its first use, whether or not that pairing goes on to be used.
app.MapPost("/agents/pair", (PairRequest request) =>
{
    if (!codes.TryRemove(request.Code, out var workspaceId)) return Results.NotFound();
    var agent = new Agent(Random(16), Random(32), "1", workspaceId, request.MachineId, request.WindowsSid, Random(32));
    agents[agent.Id] = agent;
    return Results.Ok(new { agentId = agent.Id, credential = agent.Credential, agent.Generation, agent.WorkspaceId, readyAfter = DateTimeOffset.UtcNow, identitySecret = agent.IdentitySecret, floristTls12 = false });
});
app.MapPost("/agents/{id}/heartbeat", (string id, HttpRequest http, Heartbeat beat) =>
{
    if (!agents.TryGetValue(id, out var agent) || http.Headers.Authorization != "Bearer " + agent.Credential) return Results.Unauthorized();
    if (beat.Generation != agent.Generation) return Results.StatusCode(StatusCodes.Status410Gone);
    agent.Queues = beat.Queues; return Results.NoContent();
});
app.MapGet("/agents/{id}/queues", (string id) => agents.TryGetValue(id, out var agent) ? Results.Ok(agent.Queues) : Results.NotFound());
// Signed as the agent checks it: base64url(payload) "." base64url(HMAC-SHA256 over that text).
app.MapPost("/agents/{id}/capabilities", (string id, CapabilityRequest request) =>
{
    if (!agents.TryGetValue(id, out var agent)) return Results.NotFound();
    var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { request.ActorId, agent.WorkspaceId, deviceId = agent.MachineId, agent.Generation, sid = agent.WindowsSid, expires = DateTimeOffset.UtcNow.AddSeconds(request.Seconds) }, JsonSerializerOptions.Web));
    return Results.Ok(new { value = payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(agent.IdentitySecret), Encoding.ASCII.GetBytes(payload))) });
});
app.Run();

record PairingRequest(string WorkspaceId);
record PairRequest(string Code, string MachineId, string WindowsSid);
record Heartbeat(string Generation, string MachineId, JsonElement Queues);
record CapabilityRequest(string ActorId, int Seconds);
record Agent(string Id, string Credential, string Generation, string WorkspaceId, string MachineId, string WindowsSid, string IdentitySecret) { public JsonElement? Queues { get; set; } }
