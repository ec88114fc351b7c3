/*
 * Immutable record carrying the agent's binding, which MachineStore serializes, protects with
 * DPAPI and persists.
 */
namespace GarviVex.Printer.Service;

internal sealed record Binding(
    string AgentId,
    string Credential,
    string Generation,
    string WorkspaceId,
    string WindowsSid,
    string MachineId,
    DateTimeOffset ReadyAfter,
    string ApiBase,
    string IdentitySecret,
    bool FloristTls12 = false);
