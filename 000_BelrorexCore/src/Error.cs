namespace Belrorex.Core;

/// <summary>
/// A failure described by a stable code, a message for people and optional details.
/// </summary>
public sealed record Error(string Code, string Message, string? Details = null)
{
    /// <summary>The code of errors raised by <see cref="Validation"/>.</summary>
    public const string ValidationCode = "VALIDATION_ERROR";

    /// <summary>Creates an error with the given code, message and details.</summary>
    public static Error Create(string code, string message, string? details = null) => new(code, message, details);

    /// <summary>Creates a validation error; the record identifier, when known, names the record that failed.</summary>
    public static Error Validation(string message, string? recordIdentifier = null) => new(ValidationCode, message, recordIdentifier);

    /// <inheritdoc />
    public override string ToString() => Details is null ? $"{Code}: {Message}" : $"{Code}: {Message} ({Details})";
}
