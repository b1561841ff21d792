namespace Belrorex.Loft.Provenance;

/// <summary>
/// Outcome of attributing an incident to a change.
/// </summary>
public enum ChangeAttributionVerdict
{
    /// <summary>A change within the correlation window was attributed as the cause.</summary>
    Attributed,

    /// <summary>Sources covered the interface, but no change fell within the window.</summary>
    NoChangeInWindow,

    /// <summary>No source covers the interface.</summary>
    NotCovered
}

/// <summary>
/// How a change became known.
/// </summary>
public enum ChangeDetection
{
    /// <summary>The change was observed in persisted state.</summary>
    Observed,

    /// <summary>The change was declared by an operator or tool.</summary>
    Declared
}

/// <summary>
/// Breadth of a change.
/// </summary>
public enum ChangeScope
{
    /// <summary>The change affects a single interface.</summary>
    Interface,

    /// <summary>The change affects the whole deployment.</summary>
    Deployment
}

/// <summary>
/// Which side of an interface a change was made on.
/// </summary>
public enum ChangeSide
{
    /// <summary>A change on this site's side.</summary>
    OwnSide,

    /// <summary>A change on the trading partner's side.</summary>
    PartnerSide
}

/// <summary>
/// Kind of subject a change applies to.
/// </summary>
public enum ChangeSubjectKind
{
    /// <summary>An integration engine channel.</summary>
    EngineChannel,

    /// <summary>A message transformer.</summary>
    Transformer,

    /// <summary>An interface profile.</summary>
    InterfaceProfile,

    /// <summary>An interface commissioning.</summary>
    Commissioning,

    /// <summary>A partner connection endpoint.</summary>
    PartnerEndpoint,

    /// <summary>The Loft runtime itself.</summary>
    LoftRuntime
}
