/*
 * Keeps an agent identifier as plain text in one file: under the common application data folder on
 * Windows, or under /var/lib/belrorex elsewhere. Reads treat a missing file, blank content or any
 * read error as "no identifier", so HasAgentId and GetAgentId never throw. Saving creates the
 * directory first, then logs and rethrows any failure. Clearing only logs failures.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Persists the agent ID to a local file (.agent_id) for durable identity tracking.
/// </summary>
public class AgentIdentityService : IAgentIdentityService
{
    private readonly string _agentIdFilePath;
    private readonly ILogger<AgentIdentityService> _logger;

    public AgentIdentityService(ILogger<AgentIdentityService> logger)
    {
        _logger = logger;

        // Use the same location as the Bridge data directory
        var dataDir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrorex")
            : "/var/lib/belrorex";

        _agentIdFilePath = Path.Combine(dataDir, ".agent_id");
    }

    /// <summary>
    /// Constructor for testing with a custom file path.
    /// </summary>
    internal AgentIdentityService(string agentIdFilePath, ILogger<AgentIdentityService> logger)
    {
        _agentIdFilePath = agentIdFilePath;
        _logger = logger;
    }

    /// <summary>
    /// Re-reads the file on every access, because nothing is cached.
    /// </summary>
    public bool HasAgentId => GetAgentId() is not null;

    public string? GetAgentId()
    {
        try
        {
            if (!File.Exists(_agentIdFilePath))
                return null;

            // Trimming drops surrounding whitespace, so a file holding "abc\n" yields "abc".
            var content = File.ReadAllText(_agentIdFilePath).Trim();
            return string.IsNullOrEmpty(content) ? null : content;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read agent ID from {Path}", _agentIdFilePath);
            return null;
        }
    }

    public void SaveAgentId(string agentId)
    {
        // Blank input is rejected before touching disk, because GetAgentId would read a blank file
        // back as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        try
        {
            var dir = Path.GetDirectoryName(_agentIdFilePath)!;
            // This does nothing if the directory already exists.
            Directory.CreateDirectory(dir);
            // Overwrites any earlier identifier completely.
            File.WriteAllText(_agentIdFilePath, agentId);
            _logger.LogInformation("Agent ID saved to {Path}", _agentIdFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save agent ID to {Path}", _agentIdFilePath);
            throw;
        }
    }

    public void ClearAgentId()
    {
        try
        {
            if (File.Exists(_agentIdFilePath))
            {
                File.Delete(_agentIdFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear agent ID at {Path}", _agentIdFilePath);
        }
    }
}
