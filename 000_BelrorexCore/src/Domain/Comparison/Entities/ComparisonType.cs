namespace Belrorex.Core.Domain.Comparison.Entities;

/// <summary>What kind of comparison is made.</summary>
public enum ComparisonType
{
    /// <summary>Two messages compared field by field, segment occurrence by segment occurrence.</summary>
    Generic
}
