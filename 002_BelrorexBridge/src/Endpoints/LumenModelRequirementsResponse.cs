/*
 * Declares two response records: one holds capability flags and a minimum context size in tokens,
 * and the other describes a surface with a state string plus an optional name and reason.
 */
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

namespace Belrorex.Bridge.Endpoints;

public sealed record LumenModelRequirementsResponse
{
    public required bool Chat { get; init; }
    public required bool StructuredOutput { get; init; }
    public required bool ToolCalling { get; init; }
    public required bool MultiStep { get; init; }
    public required int MinimumContextTokens { get; init; }
}

public sealed record LumenCapabilityProjectionResponse
{
    public required string Surface { get; init; }
    public required string State { get; init; }
    /// <summary>
    /// Name and Reason are the only members that may be left unset or null; all others are required
    /// at construction.
    /// </summary>
    public string? Name { get; init; }
    public string? Reason { get; init; }
}
