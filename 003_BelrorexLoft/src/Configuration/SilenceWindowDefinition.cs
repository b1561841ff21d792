namespace Belrorex.Loft.Configuration;

/// <summary>
/// A window during which alerts are suppressed: either a fixed <see cref="Start"/>/<see cref="End"/>
/// range or a recurring <see cref="Schedule"/> such as "Wed 02:00-04:00".
/// </summary>
public class SilenceWindowDefinition
{
    public DateTimeOffset? Start { get; set; }

    public DateTimeOffset? End { get; set; }

    public string? Schedule { get; set; }

    /// <summary>Severities suppressed; empty suppresses all.</summary>
    public List<string> SuppressSeverities { get; set; } = [];

    /// <summary>Interface ids covered ("*" for all); empty covers all.</summary>
    public List<string> Interfaces { get; set; } = [];
}
