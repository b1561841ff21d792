namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Metadata about a Rhapsody route in the node directory. Routes are the primary operating unit
/// for Cloverleaf-style integration engines — each route is a named packet stream with its own
/// enabled/disabled state, revision, and lifecycle.
/// </summary>
public record RhapsodyRoute
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to false when not set, so an initializer that omits it describes a disabled route.
    /// </summary>
    public bool Enabled { get; init; }
    public int Revision { get; init; }
    public DateTimeOffset? LastModified { get; init; }
}
