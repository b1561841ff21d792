namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>One column of a script table.</summary>
/// <param name="Name">Column name.</param>
/// <param name="Type">Logical column type.</param>
/// <param name="NotNull">Declared <c>NOT NULL</c>; a null value for it fails the script.</param>
/// <param name="Nullable">Declared <c>NULL</c> explicitly.</param>
/// <param name="References">Table this column is a foreign key to, if any.</param>
/// <param name="ReferencesColumn">Column of <paramref name="References"/> the key points at.</param>
public sealed record SqlColumnSpec(
    string Name,
    SqlColumnType Type,
    bool NotNull = false,
    bool Nullable = false,
    string? References = null,
    string? ReferencesColumn = null);
