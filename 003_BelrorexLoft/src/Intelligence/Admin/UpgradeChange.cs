/*
 * Immutable record of one field change; its strings default to empty, not null.
 */
namespace Belrorex.Loft.Intelligence.Admin;

public record UpgradeChange
{
    public string FieldPath { get; init; } = string.Empty;
    public string ChangeType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public double ShiftPercentage { get; init; }
}
