/*
 * Carries out the service's three jobs, with every request field read through Required so a
 * missing one fails before any work. Pair posts a one-time code to the cloud and saves the
 * returned binding with this machine's ids. Print checks that the binding is ready, that the
 * caller is the operator, that it holds a signed capability for that SID and that the target is a
 * current USB queue, then hands the job to the receipt journal, which runs a child copy of this
 * program to write it. Run sends a heartbeat every 30 seconds while a ready binding exists, and
 * disables the machine on 401 or 410.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Service;

/// <summary>
/// The service's own work: pairing with the cloud, printing for the operator, and the heartbeat
/// that keeps the binding alive.
/// </summary>
internal sealed class AgentRuntime(MachineStore store)
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching, so cloud JSON such
    /// as agentId binds to the Binding and capability properties.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Job entries live in a jobs folder under the machine store's root; one journal serves every
    /// Print call on this runtime.
    /// </summary>
    readonly ReceiptJournal journal = new(Path.Combine(MachineStore.Root, "jobs"));

    /// <summary>
    /// A field passes only if it exists, is a JSON string and is not empty. A number, null or ""
    /// all fail with MISSING_ plus the upper-cased name, so "jobId" gives MISSING_JOBID.
    /// </summary>
    public static string Required(JsonElement input, string name) => input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : throw new InvalidDataException("MISSING_" + name.ToUpperInvariant());

    /// <summary>
    /// A missing apiBase, windowsSid or code throws before the request is sent. Any non-success
    /// status becomes PAIRING_FAILED, and on success the binding is saved before the machine is
    /// marked enabled.
    /// </summary>
    public async Task<object> Pair(JsonElement input, CancellationToken cancellationToken)
    {
        var apiBase = Required(input, "apiBase"); var windowsSid = Required(input, "windowsSid");
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(apiBase + "/agents/pair", new { code = Required(input, "code"), machineId = store.MachineId, windowsSid }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("PAIRING_FAILED");
        // The cloud's answer holds every other field of the binding; these three are this machine's.
        var binding = (await response.Content.ReadFromJsonAsync<Binding>(Web, cancellationToken))! with { ApiBase = apiBase, MachineId = store.MachineId.ToString(), WindowsSid = windowsSid };
        store.Save(binding); MachineStore.SetEnabled();
        // Only the two ids go back to the caller; the credential and identity secret stay in the
        // store.
        return new { binding.AgentId, binding.WorkspaceId };
    }

    /// <summary>
    /// Nothing is journaled until every check passes. The order is readiness, caller SID,
    /// capability, queue and mode, then the deadline and payload fields.
    /// </summary>
    public async Task<object> Print(JsonElement input, string? caller, CancellationToken cancellationToken)
    {
        // A binding whose ReadyAfter is still in the future counts as not ready, the same as
        // having no binding.
        var binding = store.Binding is { } b && b.ReadyAfter <= DateTimeOffset.UtcNow ? b : throw new InvalidOperationException("AGENT_NOT_READY");
        // A configured FloristOperatorSid takes precedence over the SID saved at pairing, and the
        // caller's SID must equal whichever applies.
        if (caller != (MachineStore.FloristOperatorSid ?? binding.WindowsSid)) throw new UnauthorizedAccessException("CALLER_NOT_OPERATOR");
        // The capability must be signed for this same SID, so a token issued to another account
        // fails here too.
        var capability = VerifyCapability(binding, Required(input, "capability"), caller!);
        var queue = new UsbQueue(Required(input, "queue"), Required(input, "queueId"));
        // The request gives the queue name and a second value, which in the registry list is the
        // port. The pair must match a USB queue present right now.
        if (!UsbQueues().Contains(queue)) throw new InvalidDataException("UNKNOWN_QUEUE");
        // Only raw and label are accepted; each maps to the child's command-line switch.
        var mode = Required(input, "mode"); var child = mode switch { "raw" => "--service-raw", "label" => "--service-label", _ => throw new InvalidDataException("UNSUPPORTED_MODE") };
        // DateTimeOffset.Parse throws FormatException on bad text. Mode, actor, queue and expiry
        // form the job description the journal stores, so a retry of the same jobId with any of
        // them changed is refused as JOB_ID_CONFLICT. The bytes are decoded for the journal but
        // passed to the child as base64 text.
        var expiresAt = DateTimeOffset.Parse(Required(input, "expiresAt")); var bytes = Required(input, "bytes");
        // The spool write runs in a child process that holds the ownership lock, as direct
        // printing does.
        return await journal.Execute(Guid.Parse(Required(input, "jobId")), Convert.FromBase64String(bytes), $"service:{mode}:{capability.ActorId}:{queue.Name}:{expiresAt:O}", expiresAt, async () =>
        {
            // The child is this same executable, started with the mode's switch and with stdin
            // redirected so it can take one frame.
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, child) { RedirectStandardInput = true, UseShellExecute = false })!;
            await Frames.Write(process.StandardInput.BaseStream, new { queue = queue.Name, bytes, expiresAt }, cancellationToken);
            // Closing stdin marks the end of input before waiting for the child to finish.
            process.StandardInput.Close(); await process.WaitForExitAsync(cancellationToken);
            // A nonzero exit throws, which the journal records as SPOOL_RESULT_UNCERTAIN rather
            // than as success.
            if (process.ExitCode != 0) throw new IOException("PRINT_PROCESS_FAILED");
        }, cancellationToken);
    }

    /// <summary>
    /// The token is base64url(JSON payload) "." base64url(HMAC-SHA256 of the payload text, keyed
    /// with the binding's identity secret); static so it can be checked on any system.
    /// </summary>
    internal static LocalCapability VerifyCapability(Binding binding, string token, string sid)
    {
        // A token with any number of dot-separated parts other than two leaves capability null and
        // ends in INVALID_CAPABILITY.
        var parts = token.Split('.'); LocalCapability? capability = null;
        try
        {
            // The MAC covers the payload's base64url text as sent, not the decoded JSON, and is
            // compared in fixed time. Bad base64url in either part throws FormatException, which
            // is caught below.
            if (parts.Length == 2 && CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(Encoding.UTF8.GetBytes(binding.IdentitySecret), Encoding.ASCII.GetBytes(parts[0])), Base64Url.DecodeFromChars(parts[1])))
                capability = JsonSerializer.Deserialize<LocalCapability>(Base64Url.DecodeFromChars(parts[0]), Web);
        }
        catch (Exception e) when (e is FormatException or JsonException) { }
        // Forged, malformed and mismatched tokens all get the same message. Workspace, device and
        // generation must equal the binding's, and the SID must equal the caller's.
        if (capability is null || capability.WorkspaceId != binding.WorkspaceId || capability.DeviceId != binding.MachineId || capability.Generation != binding.Generation || capability.Sid != sid) throw new UnauthorizedAccessException("INVALID_CAPABILITY");
        // Expiry is checked only after the signature and fields match, so CAPABILITY_EXPIRED means
        // a genuine token that has run out.
        if (capability.Expires <= DateTimeOffset.UtcNow) throw new UnauthorizedAccessException("CAPABILITY_EXPIRED");
        // The returned copy carries the raw token in Value.
        return capability with { Value = token };
    }

    static List<UsbQueue> UsbQueues()
    {
        using var printers = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
        var queues = new List<UsbQueue>();
        // A missing Printers key yields an empty list. Only queues whose Port value begins with
        // "USB", compared case-sensitively, are kept: a port named USB001 is listed, LPT1: is not.
        foreach (var name in printers?.GetSubKeyNames() ?? []) { using var key = printers!.OpenSubKey(name); if (key?.GetValue("Port") is string port && port.StartsWith("USB", StringComparison.Ordinal)) queues.Add(new UsbQueue(name, port)); }
        return queues;
    }

    public async Task Run(CancellationToken cancellationToken)
    {
        // The first beat is sent at once; each later beat waits for the next 30-second tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        do
        {
            // With no binding, or one not yet ready, continue skips straight to the tick wait.
            if (store.Binding is not { } binding || binding.ReadyAfter > DateTimeOffset.UtcNow) continue;
            try
            {
                // A new client for each beat picks up the binding's current TLS setting.
                // FloristTls12 pins TLS 1.2; otherwise SslProtocols.None leaves the choice to the
                // operating system.
                using var http = new HttpClient(new SocketsHttpHandler { SslOptions = { EnabledSslProtocols = binding.FloristTls12 ? System.Security.Authentication.SslProtocols.Tls12 : System.Security.Authentication.SslProtocols.None } });
                // Each beat reports the generation, the machine id and the USB queues present at
                // that moment.
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{binding.ApiBase}/agents/{binding.AgentId}/heartbeat") { Content = JsonContent.Create(new { generation = binding.Generation, machineId = binding.MachineId, queues = UsbQueues() }, options: Web) };
                request.Headers.Authorization = new("Bearer", binding.Credential);
                // Any status other than 401 or 410, server errors included, changes nothing.
                using var response = await http.SendAsync(request, cancellationToken);
                // 401 or 410: the cloud revoked this binding, so the machine goes back to unbound.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Gone) store.Disable();
            }
            // A network failure or timeout waits for the next beat.
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested) { }
        } while (await timer.WaitForNextTickAsync(cancellationToken));
    }
}
