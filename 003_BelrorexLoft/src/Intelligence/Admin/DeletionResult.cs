namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Result of a data deletion operation.
/// </summary>
public record DeletionResult
{
    /// <summary>Whether deletion succeeded.</summary>
    public bool Success { get; init; }

    /// <summary>Number of records deleted.</summary>
    public int RecordsDeleted { get; init; }

    /// <summary>Human-readable description of what was deleted.</summary>
    public string Message { get; init; } = string.Empty;
}
