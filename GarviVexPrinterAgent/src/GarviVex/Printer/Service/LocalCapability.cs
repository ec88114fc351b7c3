/*
 * Immutable record of one capability value with its actor, workspace, device, generation, sid and
 * expiry.
 */
namespace GarviVex.Printer.Service;

sealed record LocalCapability(string Value,string ActorId,string WorkspaceId,string DeviceId,string Generation,string Sid,DateTimeOffset Expires);
