namespace Belrorex.Core.Domain.Capability;

/// <summary>How far the engine supports one standard × message type × version.</summary>
public enum CapabilityLevel
{
    /// <summary>Generated or validated from the standard's definitions.</summary>
    Supported,

    /// <summary>Not handled.</summary>
    Unsupported
}
