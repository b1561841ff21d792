namespace Belrorex.Flock.Seeding;

/// <summary>
/// A value the database assigns on insert (an identity key), standing in a child row until the
/// parent row is written: column <paramref name="Column"/> of row <paramref name="Row"/> of the
/// plan's table <paramref name="Table"/>.
/// </summary>
public sealed record KeyRef(int Table, int Row, string Column);
