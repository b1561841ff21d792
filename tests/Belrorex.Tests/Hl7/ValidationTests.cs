using Belrorex.Core.Domain.Validation;
using Xunit;

namespace Belrorex.Tests.Hl7;

public class ValidationTests
{
    private const string Good =
        "MSH|^~\\&|APP|FAC|RECV|RFAC|20240101120000||ADT^A01^ADT_A01|MSG0001|P|2.5.1\r" +
        "EVN|A01|20240101120000\r" +
        "PID|1||123456^^^FAC^MR||DOE^JANE||19800215|F\r" +
        "PV1|1|I|WARD1^101^A";

    private static async Task<ValidationResult> Validate(string message)
    {
        var result = await Hl7ServiceFactory.Validation().ValidateAsync(message, "hl7", null, ValidationMode.Conformance);
        Assert.True(result.IsSuccess);
        return result.Value;
    }

    [Fact]
    public async Task Good_message_is_valid()
    {
        var result = await Validate(Good);
        Assert.True(result.IsValid);
        Assert.Empty(result.Issues);
    }

    [Fact]
    public async Task Missing_required_field_is_an_error()
    {
        var result = await Validate(Good.Replace("DOE^JANE", ""));
        Assert.False(result.IsValid);
        var issue = Assert.Single(result.Issues);
        Assert.Equal(("PID.5", "HL7-REQ-001"), (issue.Location, issue.RuleId));
    }

    [Fact]
    public async Task Missing_required_segment_is_an_error()
    {
        var result = await Validate(Good.Replace("\rPV1|1|I|WARD1^101^A", ""));
        var issue = Assert.Single(result.Issues);
        Assert.Equal(("PV1", "HL7-REQ-001", ValidationSeverity.Error), (issue.Location, issue.RuleId, issue.Severity));
    }

    [Fact]
    public async Task Bad_data_type_is_an_error_in_conformance_and_a_warning_in_compatibility()
    {
        var bad = Good.Replace("|19800215|", "|15/02/1980|");
        var conformance = await Validate(bad);
        var issue = Assert.Single(conformance.Issues);
        Assert.Equal(("PID.7", "HL7-TS-001", ValidationSeverity.Error), (issue.Location, issue.RuleId, issue.Severity));

        var compatibility = await Hl7ServiceFactory.Validation().ValidateAsync(bad, "hl7", null, ValidationMode.Compatibility);
        Assert.True(compatibility.Value.IsValid);
        Assert.Equal(ValidationSeverity.Warning, Assert.Single(compatibility.Value.Issues).Severity);
    }

    [Fact]
    public async Task Value_outside_its_table_is_a_warning()
    {
        var result = await Validate(Good.Replace("|F\r", "|Q\r"));
        var issue = Assert.Single(result.Issues);
        Assert.Equal(("PID.8", "HL7-TABLE-001", ValidationSeverity.Warning), (issue.Location, issue.RuleId, issue.Severity));
    }

    [Fact]
    public async Task Sex_specific_diagnosis_for_the_other_sex_is_a_clinical_finding()
    {
        var result = await Validate(Good + "\rDG1|1||C61^Malignant neoplasm of prostate^I10|||F");
        var finding = Assert.Single(result.SemanticFindings);
        Assert.Equal(SemanticFaultClass.SexCodeConflict, finding.FaultClass);
        Assert.True(result.IsValid);
    }

    [Fact]
    public async Task Vendor_profile_quirks_are_checked()
    {
        var result = await Hl7ServiceFactory.Validation().ValidateAsync(Good.Replace("2.5.1", "2.4"), "hl7", "acme.adt");
        Assert.Contains(result.Value.Issues, i => i.RuleId == "PROFILE_REQUIRED_FIELD" && i.Location == "PID.18");
        Assert.Contains(result.Value.Issues, i => i.RuleId == "PROFILE_FIELD_VALUE" && i.ExpectedValue == "ACMEADT");
    }
}
