namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Types of field-level and structural drift the learned shape can detect.
/// Distinct from <see cref="DeviationType"/>, which describes deviations
/// against a separate aggregate baseline.
/// </summary>
public enum FieldDriftKind
{
    /// <summary>
    /// Field values no longer match the learned pattern.
    /// </summary>
    PatternChange,
    NewValue,
    NewField,
    /// <summary>
    /// Container kinds concern segments or groups rather than single leaves.
    /// </summary>
    ContainerAdded,
    ContainerMissing,
    ContainerReordered,
    /// <summary>
    /// Coded values switched to a different code system.
    /// </summary>
    CodeSystemChange,
    /// <summary>
    /// A leaf is populated far less often than in prior windows.
    /// </summary>
    PopulationDrop
}
