namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Represents an aggregation row for validation failure stats
/// </summary>
public record ValidationFailureStats(int TotalInstallations, int FailingInstallations, int HealedCount);
