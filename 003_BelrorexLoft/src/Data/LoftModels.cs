namespace Belrorex.Loft.Data;

/// <summary>
/// A byte-interface as stored in the registry.
/// </summary>
public record LoftInterface {
    /// <summary>
    /// Id and OrgId are not marked required, unlike Name and DirectoryPath, so an object
    /// initializer compiles without setting them.
    /// </summary>
    public Guid Id { get; init; }
    public Guid OrgId { get; init; }

    /// <summary>Human-readable interface name.</summary>
    public required string Name { get; init; }

    /// <summary>Absolute directory path. This is the interface identity anchor.</summary>
    public required string DirectoryPath { get; init; }

    /// <summary>
    /// Vendor profile hint (opaque string).
    /// Empty string or null means vendor-neutral.
    /// </summary>
    public string? VendorProfile { get; init; }

    /// <summary>
    /// Interface health status. Default is "unknown".
    /// </summary>
    public string Status { get; init; } = "unknown";

    /// <summary>Creation timestamp (UTC).</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>Last metadata update timestamp (UTC).</summary>
    public DateTime UpdatedAt { get; init; }
}

/// <summary>
/// Request to create a new byte-interface entry.
/// </summary>
public record CreateInterfaceRequest {
    /// <summary>
    /// OrgId is not required, so a request can be built without it. The compiler enforces only Name
    /// and DirectoryPath.
    /// </summary>
    public Guid OrgId { get; init; }

    /// <summary>Interface display name. Required.</summary>
    public required string Name { get; init; }

    /// <summary>Absolute directory path. Required.</summary>
    public required string DirectoryPath { get; init; }

    /// <summary>Optional vendor profile hint.</summary>
    public string? VendorProfile { get; init; }
}
