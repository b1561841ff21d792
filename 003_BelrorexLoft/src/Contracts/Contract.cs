using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Loft.Contracts;

/// <summary>Lifecycle state of an interface contract.</summary>
public enum ContractState
{
    /// <summary>
    /// Only Locked contracts are drift-classified; Learning and Proposed are still forming.
    /// </summary>
    Learning = 0,
    Proposed = 1,
    Locked = 2,
    Deprecated = 3
}

/// <summary>How a deviation against a locked contract is classified.</summary>
public enum DriftKind
{
    /// <summary>
    /// Error is the verdict when nothing is locked, not a deviation kind.
    /// </summary>
    Error = 0,
    BreakingChange = 1,
    VersionCandidate = 2,
    /// <summary>
    /// An isolated deviation: routed as a normal alert, the locked contract is left as it is.
    /// </summary>
    Alert = 3
}
