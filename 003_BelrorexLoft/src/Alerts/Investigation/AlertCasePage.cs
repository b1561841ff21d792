namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// One page of case summaries returned by the investigation read API.
/// </summary>
public record AlertCasePage
{
    /// <summary>Case summaries on this page.</summary>
    public required IReadOnlyList<AlertCaseRecord> Items { get; init; }

    /// <summary>Total matching cases regardless of page boundaries.</summary>
    public required int Total { get; init; }

    /// <summary>
    /// Cursor for the next page or <c>null</c> when this is the last page; pass back via
    /// <see cref="AlertCaseQuery.CursorLastSeenAt"/> and <see cref="AlertCaseQuery.CursorId"/>.
    /// </summary>
    public string? NextCursor { get; init; }
}
