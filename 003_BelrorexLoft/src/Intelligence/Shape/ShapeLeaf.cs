namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// One path of a message that carried data, with its value reduced to a structural pattern.
/// The exact value is kept only for the comparison of this capture and is never stored.
/// </summary>
public sealed record ShapeLeaf
{
    /// <summary>The leaf's canonical path (e.g. <c>PID.3.1</c>).</summary>
    public required string Path { get; init; }

    /// <summary>The value's structural pattern (e.g. <c>A9</c>), or a component count such as <c>C3</c>.</summary>
    public required string NormalizedPattern { get; init; }

    /// <summary>The raw value of this capture; null for structural observations.</summary>
    public string? ExactValue { get; init; }

    /// <summary>The coding system the standard declared for the value, if any.</summary>
    public string? DeclaredCodeSystem { get; init; }
}
