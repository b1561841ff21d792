namespace Belrorex.Flock.Seeding;

/// <summary>
/// One row to insert: its values (in the order of <see cref="PlannedTable.Columns"/>; a value may be
/// a <see cref="KeyRef"/>) and the patient and encounter of the population it was made from.
/// </summary>
public sealed record PlannedRow(object?[] Values, int? Patient, Guid? Encounter);
