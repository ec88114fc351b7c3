using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Service;

/// <summary>
/// The browser's side of the pipes: relays one frame between stdin/stdout and the service.
/// </summary>
internal static class ServiceClient
{
    public static async Task<int> Request()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var request = await Frames.Read(Console.OpenStandardInput(), deadline.Token);
        using var service = new NamedPipeClientStream(".", "GarviVex.PrinterAgent.v1", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await service.ConnectAsync(deadline.Token);
        VerifyServer(service);
        await Frames.Write(service, request, deadline.Token);
        var reply = await Frames.Read(service, deadline.Token);
        await Frames.Write(Console.OpenStandardOutput(), reply, deadline.Token);
        return reply.GetProperty("ok").GetBoolean() ? 0 : 1;
    }

    public static async Task<int> Setup()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        var input = await Frames.Read(Console.OpenStandardInput(), deadline.Token);
        var id = Guid.NewGuid().ToString("D");
        using var bootstrap = new NamedPipeServerStream("GarviVex.PrinterSetup." + id, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The elevated copy asks for consent through runas; it connects back over the bootstrap pipe.
        using (Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--elevated-pair " + id) { UseShellExecute = true, Verb = "runas" })) { }
        await bootstrap.WaitForConnectionAsync(deadline.Token);
        await Frames.Read(bootstrap, deadline.Token);
        // The SID is this user's own, so the browser cannot pair the machine to another account.
        await Frames.Write(bootstrap, new { apiBase = AgentRuntime.Required(input, "apiBase"), code = AgentRuntime.Required(input, "code"), windowsSid = WindowsIdentity.GetCurrent().User!.Value }, deadline.Token);
        // The reply is relayed unchanged, and the exit code mirrors its "ok" field.
        var reply = await Frames.Read(bootstrap, deadline.Token);
        await Frames.Write(Console.OpenStandardOutput(), reply, deadline.Token);
        return reply.GetProperty("ok").GetBoolean() ? 0 : 1;
    }

    /// <summary>
    /// Only LocalSystem can own the service's pipe, so a pipe that a user created first is never
    /// trusted.
    /// </summary>
    public static void VerifyServer(NamedPipeClientStream pipe)
    {
        if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !owner.IsWellKnown(WellKnownSidType.LocalSystemSid)) throw new IOException("UNTRUSTED_SERVICE_PIPE");
    }
}
