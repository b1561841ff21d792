namespace Belrorex.Loft.EngineFloor;

/// <summary>The role a declared floor path plays.</summary>
public enum FloorPathRole
{
    /// <summary>
    /// Each role is collected only when a path is declared for it.
    /// </summary>
    Spool = 0,
    Queue = 1,
    Log = 2
}

/// <summary>Why a floor read was refused.</summary>
public enum FloorRefusalReason
{
    /// <summary>
    /// Every refusal is typed; SecretShaped means the read was refused, not redacted.
    /// </summary>
    UnknownSignal = 0,
    NotAPaneSignal = 1,
    PathRoleNotCollected = 2,
    PathNotDeclared = 3,
    ProcessAttributeRefused = 4,
    SecretShaped = 5,
    OutOfScopeCollection = 6
}

/// <summary>Where a floor signal is surfaced.</summary>
public enum FloorSignalSurface
{
    Pane = 0,
    SaturationFlag = 1
}

/// <summary>Why a floor fact was not observed.</summary>
public enum UnobservedReason
{
    /// <summary>
    /// NotYetCollected differs from CollectionFailed: the first is a timing gap, the second an
    /// error.
    /// </summary>
    NotExposedByEngine = 0,
    NotDeclared = 1,
    CollectionFailed = 2,
    NotYetCollected = 3
}
