namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Maps interfaces to named groups for per-group network analytics.
/// </summary>
public interface IInterfaceGroupResolver
{
    /// <summary>
    /// Group for interfaces that no section claims.
    /// </summary>
    const string DefaultGroup = "default";

    /// <summary>Resolves the group for an interface.</summary>
    string GroupFor(string interfaceId);

    /// <summary>
    /// Validation mode ("full"/"structural"/"none") for an interface, or null if
    /// no section claims it.
    /// </summary>
    string? ValidationModeFor(string interfaceId);

    /// <summary>Lists interfaces in a named group.</summary>
    IReadOnlyList<string> InterfacesInGroup(string group);

    /// <summary>Describes all groups and their members.</summary>
    InterfaceGroupReport Groups();
}
