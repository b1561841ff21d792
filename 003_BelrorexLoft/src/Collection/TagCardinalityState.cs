namespace Belrorex.Loft.Collection;

/// <summary>
/// The numeric state of one tag key's cardinality ceiling -- how many distinct
/// values the Synod currently holds for the key, the ceiling it is held against,
/// and how many new values refusal has turned away.  This is the payload of the
/// cardinality refusal signal: Librarian raises the named elements against it, and
/// the Synod contributes it to the self-observed meta-log (the cardinality-tag
/// value-ledger variant of it) so the refusals are operator-monitorable.  It is a
/// snapshot -- a point-in-time reading of one key's ledger, not a live handle.
/// </summary>
/// <param name="Key">The tag key whose ceiling this state describes.</param>
/// <param name="Distinct">How many distinct values the key currently holds.</param>
/// <param name="Ceiling">The ceiling on the key's distinct values.</param>
/// <param name="Refused">How many values the key's ceiling has turned away.</param>
public sealed record TagCardinalityState(
    string Key,
    int    Distinct,
    int    Ceiling,
    long   Refused
);
