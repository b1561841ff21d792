using Belrorex.Core.Domain.Validation;

namespace Belrorex.Core.Application.Interfaces;

/// <summary>
/// Validates a message against its standard's definitions (structure, required segments and
/// fields, data types) and, when one is named, a vendor profile.
/// </summary>
public interface IMessageValidationService
{
    /// <summary>
    /// Validates <paramref name="message"/>. An invalid message is a success carrying
    /// <see cref="ValidationResult.IsValid"/> false; a failure means the message could not be
    /// validated at all (unknown standard, unreadable content).
    /// </summary>
    /// <param name="message">The raw message.</param>
    /// <param name="standard">The standard, e.g. <c>hl7</c> or <c>HL7v2</c>; null or blank is HL7 v2.</param>
    /// <param name="profileName">A vendor profile (<c>vendor.interface</c>) to apply on top, or null.</param>
    /// <param name="mode">How strictly the definitions are applied.</param>
    /// <param name="cancellationToken">Cancels the run.</param>
    Task<Result<ValidationResult>> ValidateAsync(
        string message,
        string? standard,
        string? profileName,
        ValidationMode mode = ValidationMode.Conformance,
        CancellationToken cancellationToken = default);
}
