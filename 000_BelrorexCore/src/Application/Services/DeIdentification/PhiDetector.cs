using System.Text.RegularExpressions;

namespace Belrorex.Core.Application.Services.DeIdentification;

/// <summary>
/// Finds the PHI that has a recognisable shape: social security numbers, phone numbers and
/// e-mail addresses.
/// </summary>
public sealed class PhiDetector : IPhiDetector
{
    private static readonly (string Type, Regex Pattern)[] Patterns =
    [
        ("SSN", new Regex(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled)),
        ("Phone", new Regex(@"(?<!\d)\(?\d{3}\)?[-. ]\d{3}[-. ]\d{4}(?!\d)", RegexOptions.Compiled)),
        ("Email", new Regex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled)),
    ];

    public Task<Result<PhiValidationResult>> ValidatePhiRemovalAsync(string text)
    {
        var items = Patterns
            .SelectMany(p => p.Pattern.Matches(text ?? string.Empty).Select(m => new PhiItem(p.Type, m.Index)))
            .OrderBy(i => i.Position)
            .ToList();
        return Task.FromResult(Result<PhiValidationResult>.Success(new PhiValidationResult { RemainingPhiItems = items }));
    }
}
