namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Types of deviations that can be detected.
/// </summary>
public enum DeviationType
{
    /// <summary>
    /// Field format does not match expected pattern.
    /// </summary>
    FieldFormatChange = 0,

    /// <summary>
    /// Segments are in unexpected order.
    /// </summary>
    SegmentReorder = 1,

    /// <summary>
    /// Coded values are from unexpected code system.
    /// </summary>
    ValueSetChange = 2,

    /// <summary>
    /// A segment type not in baseline was found.
    /// </summary>
    NewSegment = 3,

    /// <summary>
    /// An expected segment type is absent.
    /// </summary>
    MissingSegment = 4,

    /// <summary>
    /// A field is present that was not in baseline.
    /// </summary>
    NewField = 5,

    /// <summary>
    /// A statistical anomaly was detected.
    /// </summary>
    StatisticalAnomaly = 6
}
