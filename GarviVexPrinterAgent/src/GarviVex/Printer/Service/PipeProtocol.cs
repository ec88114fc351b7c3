using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Service;

/// <summary>
/// Serves the user pipe (printing) and the admin pipe (pairing): one request and one reply a
/// connection.
/// </summary>
internal static class PipeProtocol
{
    public static async Task Serve(AgentRuntime runtime, bool admin, CancellationToken cancellationToken)
    {
        // LocalSystem owns the pipe, which is what ServiceClient.VerifyServer checks before it
        // sends anything.
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); var security = new PipeSecurity(); security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(admin ? WellKnownSidType.BuiltinAdministratorsSid : WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (true)
        {
            var pipe = NamedPipeServerStreamAcl.Create(admin ? "GarviVex.PrinterAgent.v1.admin" : "GarviVex.PrinterAgent.v1", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try { await pipe.WaitForConnectionAsync(cancellationToken); } catch { await pipe.DisposeAsync(); throw; }
            // Each connection is answered on its own, so one slow client does not block the next.
            _ = Answer(runtime, admin, pipe, cancellationToken);
        }
    }

    static async Task Answer(AgentRuntime runtime, bool admin, NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using var _ = pipe;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var request = await Frames.Read(pipe, deadline.Token);
            // The caller's SID comes from its own token, read while impersonating it after the
            // request, never from the request itself.
            string? sid = null; pipe.RunAsClient(() => sid = WindowsIdentity.GetCurrent().User?.Value);
            object reply;
            try { reply = new { ok = true, result = admin ? await runtime.Pair(request, deadline.Token) : await runtime.Print(request, sid, deadline.Token) }; }
            catch (Exception e) { reply = new { ok = false, error = e.Message }; }
            await Frames.Write(pipe, reply, deadline.Token);
        }
        // A client that disconnects, sends a bad frame or runs out of time gets no reply.
        catch (Exception) { }
    }
}
