using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// A consumer-facing explanation of a single <see cref="ClassifiedDeviation"/>, with the
/// Claude-supplied reasoning attached for transparency.
/// </summary>
/// <param name="Kind"><see cref="DriftKind.Drift"/> or <see cref="DriftKind.ExpectedEvolution"/>.</param>
/// <param name="Deviation">The original classified deviation.</param>
/// <param name="Reasoning">The model's plain-prose explanation. Suitable for direct surfacing to a human.</param>
public record DriftVerdict(DriftKind Kind, ClassifiedDeviation Deviation, string Reasoning);
