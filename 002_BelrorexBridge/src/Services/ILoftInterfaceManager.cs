using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Lists, creates, updates and removes the interfaces Loft monitors, as the Bridge's Loft routes show them.
/// </summary>
public interface ILoftInterfaceManager
{
    /// <summary>Creates a user-defined interface and persists it in the local registry.</summary>
    Task<InterfaceResponse> CreateAsync(CreateInterfaceRequest request);

    /// <summary>The interface with this id, or null when none is known.</summary>
    Task<InterfaceResponse?> GetAsync(string id);

    /// <summary>Every known interface, configured and user-created.</summary>
    Task<IReadOnlyList<InterfaceResponse>> ListAsync();

    /// <summary>Applies the fields the request sets; null when the interface is unknown.</summary>
    Task<InterfaceResponse?> UpdateAsync(string id, UpdateInterfaceRequest request);

    /// <summary>Removes the interface; false when it is unknown.</summary>
    Task<bool> DeleteAsync(string id);
}
