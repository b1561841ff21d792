namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Client-submitted saved-view draft. The backend binds owner/workspace identity and timestamps.
/// </summary>
public record AlertSavedViewDraft
{
    /// <summary>
    /// Holds no Id, owner, workspace or timestamps for clients to set.
    /// </summary>
    public required string Name { get; init; }

    public required AlertSavedViewVisibility Visibility { get; init; }

    public required AlertCaseQuery Query { get; init; }
}
