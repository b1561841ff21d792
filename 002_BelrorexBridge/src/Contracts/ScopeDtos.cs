namespace Belrorex.Bridge.Contracts;

/// <summary>GET /api/scope/me response: who the caller is and their saved scope preferences.</summary>
public record ScopeMeResponse
{
    public required string UserId { get; init; }
    public string? Email { get; init; }
    public string? DefaultFacilityId { get; init; }
    /// <summary><c>post</c>, <c>flock</c> or <c>loft</c>; null until one is saved.</summary>
    public string? LastProduct { get; init; }
}

public record SetDefaultFacilityResponse
{
    public required string DefaultFacilityId { get; init; }
}

public record SetLastProductRequest
{
    public string Product { get; init; } = string.Empty;
}

public record SetLastProductResponse
{
    public required string LastProduct { get; init; }
}
