namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// The agent id this installation was given when it registered with the fleet server, kept on disk.
/// </summary>
public interface IAgentIdentityService
{
    /// <summary>True once an agent id is stored.</summary>
    bool HasAgentId { get; }

    /// <summary>The stored agent id, or null.</summary>
    string? GetAgentId();

    /// <summary>Stores the agent id.</summary>
    void SaveAgentId(string agentId);

    /// <summary>Forgets the agent id, so the next sync registers again.</summary>
    void ClearAgentId();
}
