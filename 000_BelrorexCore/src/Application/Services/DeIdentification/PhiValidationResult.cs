namespace Belrorex.Core.Application.Services.DeIdentification;

/// <summary>The outcome of a scan for leftover PHI.</summary>
public sealed record PhiValidationResult
{
    public bool PassedValidation => RemainingPhiItems.Count == 0;

    public IReadOnlyList<PhiItem> RemainingPhiItems { get; init; } = [];
}

/// <summary>One piece of text that looks like PHI: its kind (e.g. <c>SSN</c>) and where it starts.</summary>
public sealed record PhiItem(string Type, int Position);
