using Belrorex.Bridge.Contracts;

namespace Belrorex.Bridge.Services.Scope;

/// <summary>Each user's scope preferences: default facility and the product last used.</summary>
public interface IScopeService
{
    /// <summary>The user with their saved preferences (none saved yet gives nulls).</summary>
    Task<ScopeMeResponse> GetMeAsync(string userId, string? email, CancellationToken cancellationToken = default);

    /// <summary>Saves the user's default facility; false when it could not be saved.</summary>
    Task<bool> SetDefaultFacilityAsync(string userId, string facilityId, CancellationToken cancellationToken = default);

    /// <summary>Saves the product the user last used; false when it could not be saved.</summary>
    Task<bool> SetLastProductAsync(string userId, string product, CancellationToken cancellationToken = default);
}
