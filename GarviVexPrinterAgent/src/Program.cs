/*
 * Chooses a one-shot command from the first command-line argument, or runs the Windows service
 * host when none matches. The service and direct print modes read one frame from standard input,
 * validate the receipt bytes and write to the printer while holding machine ownership.
 * --elevated-pair relays one frame from a setup pipe to the admin service pipe and passes the
 * reply back. Without a matching argument, PrinterWorker runs the runtime loop and two pipe
 * servers together.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GarviVex.Printer.Service;
using System.IO.Pipes;
using System.Security.Principal;

// Every mode below depends on Windows identities, pipes or the service host, so other platforms
// throw before any argument is read.
if (!OperatingSystem.IsWindows()) { throw new PlatformNotSupportedException("Windows service only"); }
// Each branch tests only args[0], and only --elevated-pair looks at further arguments.
if (args.FirstOrDefault() == "--validate-install") { MachineStore.ValidateInstallPath(); return 0; }
if (args.FirstOrDefault() == "--client") { return await ServiceClient.Request(); }
if (args.FirstOrDefault() == "--ownership") { await GarviVex.Printer.Core.Frames.Write(Console.OpenStandardOutput(), new { ok = true, result = new { enabled = MachineStore.Enabled() } }, CancellationToken.None); return 0; }
if (args.FirstOrDefault()=="--setup") { return await ServiceClient.Setup(); }
if (args.FirstOrDefault() is "--service-raw" or "--service-label")
{
    var sid = new NTAccount("NT SERVICE",MachineStore.ServiceName).Translate(typeof(SecurityIdentifier));
    // The caller's token must include the per-service SID; null Groups compares as not true, so it
    // also returns 5.
    if (WindowsIdentity.GetCurrent().Groups?.Contains(sid)!=true) return 5;
    // The 30-second token bounds only the frame read, not the print.
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    var input=await GarviVex.Printer.Core.Frames.Read(Console.OpenStandardInput(), deadline.Token); var bytes=Convert.FromBase64String(AgentRuntime.Required(input,"bytes"));
    // Validation comes before Acquire, so rejected bytes throw without taking ownership.
    GarviVex.Printer.Core.EscPosReceipt.Validate(bytes);
    using var owner=MachineOwnership.Acquire();
    var queue=AgentRuntime.Required(input,"queue");
    var expiry=DateTimeOffset.Parse(AgentRuntime.Required(input,"expiresAt"));
    // The using-declared owner stays held until return, covering either write.
    if(args[0] == "--service-label") WindowsLabelPrinter.Write(queue, bytes, expiry, null); else NativePrinter.Write(queue,bytes,expiry); return 0;
}
if (args.FirstOrDefault() == "--secure-store")
{
    if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 5;
    MachineStore.SecureDirectory(); return 0;
}
if (args.FirstOrDefault() == "--elevated-pair")
{
    // Requiring a parseable GUID limits the bootstrap pipe name to the fixed prefix plus a GUID.
    if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) || args.Length != 2 || !Guid.TryParse(args[1], out _)) return 5;
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(120));
    // Identification level lets the pipe server identify this client but not impersonate it.
    using var bootstrap = new NamedPipeClientStream(".", "GarviVex.PrinterSetup." + args[1], PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
    await bootstrap.ConnectAsync(deadline.Token);
    await GarviVex.Printer.Core.Frames.Write(bootstrap, new { id = "ready" }, deadline.Token);
    var value = await GarviVex.Printer.Core.Frames.Read(bootstrap, deadline.Token);
    using var service = new NamedPipeClientStream(".", "GarviVex.PrinterAgent.v1.admin", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
    await service.ConnectAsync(deadline.Token);
    // The server is checked before the relayed frame is written to it.
    ServiceClient.VerifyServer(service);
    await GarviVex.Printer.Core.Frames.Write(service, value, deadline.Token);
    var result = await GarviVex.Printer.Core.Frames.Read(service, deadline.Token);
    await GarviVex.Printer.Core.Frames.Write(bootstrap, result, deadline.Token);
    // The exit code follows the reply's ok flag; a reply without ok throws.
    return result.GetProperty("ok").GetBoolean() ? 0 : 1;
}
if (args.FirstOrDefault() == "--direct-raw")
{
    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    var input = await GarviVex.Printer.Core.Frames.Read(Console.OpenStandardInput(), deadline.Token);
    var bytes = Convert.FromBase64String(AgentRuntime.Required(input, "bytes"));
    GarviVex.Printer.Core.EscPosReceipt.Validate(bytes);
    // Direct jobs are journaled under the current user's local application data.
    var journal = new GarviVex.Printer.Core.ReceiptJournal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarviVex", "DirectPrinterJobs"));
    var queue = AgentRuntime.Required(input, "queue");
    var expiry = DateTimeOffset.Parse(AgentRuntime.Required(input, "expiresAt"));
    // The journal key joins queue and round-trip expiry, e.g. queue Q1 gives "direct:Q1:" plus the
    // "O" timestamp. Ownership is taken before the Enabled check, so an enabled service makes the
    // job throw SERVICE_OWNS_PRINTER.
    var result = await journal.Execute(Guid.Parse(AgentRuntime.Required(input, "jobId")), bytes, "direct:" + queue + ":" + expiry.ToString("O"), expiry, () => { using var owner = MachineOwnership.Acquire(); if (MachineStore.Enabled()) throw new InvalidOperationException("SERVICE_OWNS_PRINTER"); NativePrinter.Write(queue, bytes, expiry); return Task.CompletedTask; }, deadline.Token);
    await GarviVex.Printer.Core.Frames.Write(Console.OpenStandardOutput(), new { ok = true, result }, deadline.Token);
    return 0;
}
// Any other or missing argument falls through to hosting.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = MachineStore.ServiceName);
builder.Services.AddSingleton<MachineStore>();
builder.Services.AddSingleton<AgentRuntime>();
builder.Services.AddHostedService<PrinterWorker>();
await builder.Build().RunAsync(); return 0;
/// <summary>
/// WhenAll finishes only once the runtime loop and both pipe servers (flag false and true) have
/// completed.
/// </summary>
sealed class PrinterWorker(AgentRuntime runtime):BackgroundService
{ protected override Task ExecuteAsync(CancellationToken stoppingToken)=>Task.WhenAll(runtime.Run(stoppingToken),PipeProtocol.Serve(runtime,false,stoppingToken),PipeProtocol.Serve(runtime,true,stoppingToken)); }
