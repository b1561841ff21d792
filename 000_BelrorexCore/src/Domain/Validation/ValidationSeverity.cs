namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// How serious a validation issue is: an error makes the message invalid, a warning or an
/// information note does not.
/// </summary>
public enum ValidationSeverity
{
    Error,
    Warning,
    Info
}
