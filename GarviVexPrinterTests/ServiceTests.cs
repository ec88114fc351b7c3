/*
 * Tests AgentRuntime's static checks. A capability signed the way Sign does is accepted for its
 * own SID, while a changed signature, another SID, another generation, a malformed token or an
 * expired one is refused. Required accepts only a present, non-empty string.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarviVex.Printer.Service;

namespace GarviVex.Printer.Tests;

public sealed class ServiceTests
{
    /// <summary>
    /// Generation "1", SID S-1-5-21-1, workspace-1, machine-1 and the identity secret here are the
    /// values Sign's defaults must match.
    /// </summary>
    static readonly Binding Bound = new("agent-1", "credential", "1", "workspace-1", "S-1-5-21-1", "machine-1", DateTimeOffset.UtcNow, "http://127.0.0.1:5080", "identity-secret");

    /// <summary>
    /// Signs as the cloud does: base64url(JSON) "." base64url(HMAC-SHA256 of that text).
    /// </summary>
    static string Sign(string generation = "1", string sid = "S-1-5-21-1", int seconds = 60)
    {
        // The payload is serialized with default options, so property names stay as written; the
        // verifier's web options read them regardless of case.
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { actorId = "florist-7", workspaceId = "workspace-1", deviceId = "machine-1", generation, sid, expires = DateTimeOffset.UtcNow.AddSeconds(seconds) }));
        return payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Bound.IdentitySecret), Encoding.ASCII.GetBytes(payload)));
    }

    [Fact]
    public void SignedCapabilityIsAcceptedForItsOperator()
    {
        var token = Sign();
        var capability = AgentRuntime.VerifyCapability(Bound, token, "S-1-5-21-1");
        Assert.Equal(("florist-7", token), (capability.ActorId, capability.Value));
    }

    [Fact]
    public void ChangedSignatureOtherSidOrGenerationAndExpiryAreRefused()
    {
        string Error(string token, string sid = "S-1-5-21-1") => Assert.Throws<UnauthorizedAccessException>(() => AgentRuntime.VerifyCapability(Bound, token, sid)).Message;
        var token = Sign();
        // Swaps one signature character between A and B, so the MAC no longer matches.
        Assert.Equal("INVALID_CAPABILITY", Error(token[..^2] + (token[^2] == 'A' ? "B" : "A") + token[^1]));
        Assert.Equal("INVALID_CAPABILITY", Error(token, "S-1-5-21-2"));
        // Generation 2 differs from the binding's 1.
        Assert.Equal("INVALID_CAPABILITY", Error(Sign(generation: "2")));
        Assert.Equal("INVALID_CAPABILITY", Error("not-a-token"));
        // This token is otherwise valid but a second past expiry, so the message differs.
        Assert.Equal("CAPABILITY_EXPIRED", Error(Sign(seconds: -1)));
    }

    [Fact]
    public void RequiredRefusesAMissingOrEmptyField()
    {
        var input = JsonSerializer.Deserialize<JsonElement>("""{ "queue": "Receipt", "code": "" }""");
        Assert.Equal("Receipt", AgentRuntime.Required(input, "queue"));
        Assert.Equal("MISSING_CODE", Assert.Throws<InvalidDataException>(() => AgentRuntime.Required(input, "code")).Message);
        // A missing field gets the same kind of error as an empty one.
        Assert.Equal("MISSING_JOBID", Assert.Throws<InvalidDataException>(() => AgentRuntime.Required(input, "jobId")).Message);
    }
}
