namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Options for <see cref="RhapsodyClient.SendMessageAsync"/>. Lets callers target a specific
/// route's input filter set (Cloverleaf's mechanism for per-route routing) at send time.
/// </summary>
public record RhapsodySendOptions
{
    /// <summary>
    /// Input filter route names the payload will be evaluated against before delivery.
    /// Empty list → Rhapsody uses its default filter set for the target route.
    /// </summary>
    public IReadOnlyList<string> Filters { get; init; }

    /// <summary>Send as "input only" — message enters Rhapsody's input chain without delivery to outbound handlers.</summary>
    public bool InputOnly { get; init; }

    /// <summary>Optional metadata properties on the message envelope (Cloverleaf's message zoom).</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; }
}
