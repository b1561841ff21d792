namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// A field path such as <c>PID.5</c>, <c>PID-5.1</c> or <c>MSH.9.2</c>: segment, field position and
/// optional component position (1-based).
/// </summary>
public readonly record struct HL7FieldPath(string Segment, int Field, int? Component)
{
    /// <summary>Reads a path written with '.' or '-' between its parts.</summary>
    public static bool TryParse(string? path, out HL7FieldPath result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var parts = path.Trim().Split('.', '-');
        if (parts.Length < 2 || parts[0].Length != 3) return false;
        if (!int.TryParse(parts[1], out var field) || field < 1) return false;
        int? component = null;
        if (parts.Length > 2)
        {
            if (!int.TryParse(parts[2], out var c) || c < 1) return false;
            component = c;
        }

        result = new HL7FieldPath(parts[0].ToUpperInvariant(), field, component);
        return true;
    }

    public override string ToString() => Component is { } c ? $"{Segment}.{Field}.{c}" : $"{Segment}.{Field}";
}
