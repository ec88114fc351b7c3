using System.IO.Pipes;
using System.Security.Principal;
using GarviVex.Printer.Core;
using GarviVex.Printer.Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;

namespace GarviVex.Printer.Service;
/// <summary>
/// Holds only a name and an ID, and has value equality like any record.
/// </summary>
internal sealed record UsbQueue(string Name,string Id);
