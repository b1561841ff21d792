/*
 * These classes hold compliance-report settings read from YAML under snake_case keys. Each
 * property has an initializer that supplies its value when its key is absent. Parse deserializes
 * into these classes and skips keys that match no alias instead of failing.
 */
using YamlDotNet.Serialization;

namespace Belrorex.Loft.Compliance.Configuration;

public class ComplianceConfiguration
{
    [YamlMember(Alias = "schedule")]
    public string CronExpression { get; set; } = "0 6 * * 1"; // Monday 6am
    
    [YamlMember(Alias = "report_types")]
    public List<string> ReportTypes { get; set; } = new() { "readmission", "ed_throughput", "lab_turnaround" };
    
    [YamlMember(Alias = "formats")]
    public List<string> Formats { get; set; } = new() { "pdf" };
    
    [YamlMember(Alias = "recipients")]
    public List<string> Recipients { get; set; } = new();
    
    [YamlMember(Alias = "output_directory")]
    public string? OutputDirectory { get; set; }
    
    /// <summary>
    /// The value is taken as written: nothing here checks its range, so zero or negative values
    /// pass through.
    /// </summary>
    [YamlMember(Alias = "lookback_days")]
    public int LookbackDays { get; set; } = 30;
    
    [YamlMember(Alias = "thresholds")]
    public ComplianceThresholds Thresholds { get; set; } = new();
    
    public static ComplianceConfiguration Parse(string yaml)
    {
        // A new deserializer is built on every call. IgnoreUnmatchedProperties lets the YAML carry
        // unknown keys without raising an error.
        var deserializer = new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build();
        return deserializer.Deserialize<ComplianceConfiguration>(yaml);
    }
}

/// <summary>
/// In the defaults, critical sits above warning for readmission rate and ED minutes but below it
/// for stat compliance. Nothing here enforces either ordering.
/// </summary>
public class ComplianceThresholds
{
    [YamlMember(Alias = "readmission_rate_warning")]
    public double ReadmissionRateWarning { get; set; } = 15.0;
    
    [YamlMember(Alias = "readmission_rate_critical")]
    public double ReadmissionRateCritical { get; set; } = 20.0;
    
    [YamlMember(Alias = "ed_p90_minutes_warning")]
    public int EdP90MinutesWarning { get; set; } = 240; // 4 hours
    
    [YamlMember(Alias = "ed_p90_minutes_critical")]
    public int EdP90MinutesCritical { get; set; } = 360; // 6 hours
    
    [YamlMember(Alias = "stat_compliance_warning")]
    public double StatComplianceWarning { get; set; } = 90.0;
    
    [YamlMember(Alias = "stat_compliance_critical")]
    public double StatComplianceCritical { get; set; } = 80.0;
}
