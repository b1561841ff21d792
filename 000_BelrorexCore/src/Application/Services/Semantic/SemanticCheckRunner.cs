using System.Text.RegularExpressions;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Semantic;

/// <summary>
/// The known-code clinical checks over an HL7 v2 message: diagnosis codes that are malformed or
/// that conflict with the patient's sex or age, and events in an impossible order. A message that
/// cannot be read yields no findings (structure is the validator's business).
/// </summary>
public sealed class SemanticCheckRunner : ISemanticCheckRunner
{
    /// <summary>Coding-system names under which DG1-3 holds an ICD-10 code.</summary>
    private static readonly HashSet<string> Icd10Systems = new(StringComparer.OrdinalIgnoreCase)
    {
        "I10", "I10C", "ICD10", "ICD-10", "ICD10CM", "ICD-10-CM", "I10P"
    };

    private static readonly Regex Icd10Shape = new(@"^[A-TV-Z]\d[0-9AB](\.?[0-9A-Z]{1,4})?$", RegexOptions.Compiled);

    private readonly IDiagnosisDataSource _diagnoses;

    public SemanticCheckRunner(IDiagnosisDataSource diagnoses) => _diagnoses = diagnoses;

    public IReadOnlyList<SemanticFinding> Run(string message)
    {
        var findings = new List<SemanticFinding>();
        if (!HL7v2Message.TryParse(message, out var parsed, out _)) return findings;

        var pid = parsed!.GetSegment("PID");
        var sex = pid?.GetField(8).Split(parsed.ComponentSeparator)[0] ?? string.Empty;
        var messageTime = HL7DateTime.TryParse(parsed.GetValue("MSH.7.1"), out var mt) ? mt.Value : DateTime.UtcNow;
        int? age = HL7DateTime.TryParse(parsed.GetValue("PID.7.1"), out var birth) ? AgeAt(birth.Value, messageTime) : null;

        CheckDiagnoses(parsed, sex, age, findings);
        CheckChronology(parsed, birth, messageTime, findings);
        return findings;
    }

    private void CheckDiagnoses(HL7v2Message message, string sex, int? age, List<SemanticFinding> findings)
    {
        var known = _diagnoses.GetDiagnosisCodesAsync().GetAwaiter().GetResult()
            .ToDictionary(d => d.Code.Replace(".", string.Empty), StringComparer.OrdinalIgnoreCase);

        foreach (var dg1 in message.GetSegments("DG1"))
        {
            var parts = message.Components(dg1.GetField(3));
            var code = parts[0].Trim();
            if (code.Length == 0) continue;
            var system = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : dg1.GetField(2);
            if (!Icd10Systems.Contains(system)) continue;

            if (!Icd10Shape.IsMatch(code))
            {
                findings.Add(new SemanticFinding
                {
                    FaultClass = SemanticFaultClass.UnknownCode,
                    Finding = $"Diagnosis code '{code}' is labelled {system} but is not shaped like an ICD-10 code.",
                    Confidence = 0.95,
                    EvidenceFields = ["DG1.3"],
                });
                continue;
            }

            if (!known.TryGetValue(code.Replace(".", string.Empty), out var diagnosis)) continue;

            if (diagnosis.Sex is not null && sex is "F" or "M" && !string.Equals(diagnosis.Sex, sex, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new SemanticFinding
                {
                    FaultClass = SemanticFaultClass.SexCodeConflict,
                    Finding = $"Diagnosis {diagnosis.Code} ({diagnosis.Description}) applies to sex {diagnosis.Sex}, but the patient's sex is {sex}.",
                    Confidence = 0.9,
                    EvidenceFields = ["PID.8", "DG1.3"],
                });
            }

            if (age is { } years && (years < diagnosis.MinAge || years > diagnosis.MaxAge))
            {
                findings.Add(new SemanticFinding
                {
                    FaultClass = SemanticFaultClass.AgeCodeConflict,
                    Finding = $"Diagnosis {diagnosis.Code} ({diagnosis.Description}) applies to ages {diagnosis.MinAge ?? 0}–{(diagnosis.MaxAge is { } max ? max.ToString(System.Globalization.CultureInfo.InvariantCulture) : "any")}, but the patient is {years}.",
                    Confidence = 0.85,
                    EvidenceFields = ["PID.7", "DG1.3"],
                });
            }
        }
    }

    private static void CheckChronology(HL7v2Message message, HL7DateTime birth, DateTime messageTime, List<SemanticFinding> findings)
    {
        if (birth.Digits > 0 && birth.Value > messageTime)
        {
            findings.Add(Temporal("The patient's birth date lies after the message was sent.", "PID.7", "MSH.7"));
        }

        if (birth.Digits > 0 && HL7DateTime.TryParse(message.GetValue("PID.29.1"), out var death) && death.Value < birth.Value)
        {
            findings.Add(Temporal("The patient's death date lies before the birth date.", "PID.7", "PID.29"));
        }

        foreach (var pv1 in message.GetSegments("PV1"))
        {
            if (HL7DateTime.TryParse(message.Components(pv1.GetField(44))[0], out var admit)
                && HL7DateTime.TryParse(message.Components(message.Repetitions(pv1.GetField(45))[0])[0], out var discharge)
                && discharge.Value < admit.Value)
            {
                findings.Add(Temporal("The discharge date/time lies before the admit date/time.", "PV1.44", "PV1.45"));
            }
        }
    }

    private static SemanticFinding Temporal(string finding, params string[] fields) => new()
    {
        FaultClass = SemanticFaultClass.TemporalInconsistency,
        Finding = finding,
        Confidence = 0.95,
        EvidenceFields = fields,
    };

    private static int AgeAt(DateTime birth, DateTime at)
    {
        var age = at.Year - birth.Year;
        if (at < birth.AddYears(age)) age--;
        return age;
    }
}
