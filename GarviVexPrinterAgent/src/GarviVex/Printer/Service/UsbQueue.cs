/*
 * Immutable name and identifier pair describing one USB print queue.
 */
namespace GarviVex.Printer.Service;
internal sealed record UsbQueue(string Name,string Id);
