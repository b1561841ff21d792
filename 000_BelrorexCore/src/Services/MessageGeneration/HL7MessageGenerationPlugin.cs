using System.Globalization;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Domain.Standards.HL7;
using Belrorex.Core.Generation;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Core.Infrastructure.Standards.HL7.MessageComposition;
using Belrorex.Core.Infrastructure.Standards.HL7.Validation;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>
/// Generates synthetic HL7 v2 messages from the reference message structures: every required
/// segment and field, optional segments by their (caller, vendor or default) probability, values
/// drawn from a seeded random source, then the vendor's field values and the caller's pinned
/// values written over them.
/// </summary>
public sealed class HL7MessageGenerationPlugin : IMessageGenerationPlugin
{
    private const string SendingApplication = "SYNTHGEN";
    private const string SendingFacility = "SYNTHHOSP";

    private static readonly (string Code, string Text, string Units, double Low, double High)[] LabTests =
    [
        ("2345-7", "Glucose", "mg/dL", 70, 99), ("718-7", "Hemoglobin", "g/dL", 12, 17.5),
        ("2951-2", "Sodium", "mmol/L", 135, 145), ("2823-3", "Potassium", "mmol/L", 3.5, 5.1),
        ("6690-2", "Leukocytes", "10*3/uL", 4.5, 11), ("2160-0", "Creatinine", "mg/dL", 0.6, 1.3),
    ];

    private static readonly (string Code, string Text, string Units, double Low, double High)[] Vitals =
    [
        ("8867-4", "Heart rate", "/min", 60, 100), ("8310-5", "Body temperature", "Cel", 36.1, 37.2),
        ("9279-1", "Respiratory rate", "/min", 12, 20), ("29463-7", "Body weight", "kg", 50, 100),
    ];

    private static readonly (string Code, string Text)[] Panels =
        [("24323-8", "Comprehensive metabolic panel"), ("58410-2", "CBC panel"), ("24362-6", "Renal function panel")];

    private readonly HL7ReferenceData _data;
    private readonly IDiagnosisDataSource _diagnoses;

    public HL7MessageGenerationPlugin(IDiagnosisDataSource diagnoses) : this(HL7ReferenceData.Shared, diagnoses)
    {
    }

    public HL7MessageGenerationPlugin(HL7ReferenceData data, IDiagnosisDataSource diagnoses)
    {
        _data = data;
        _diagnoses = diagnoses;
    }

    public string StandardName => "hl7";

    public IReadOnlyList<string> GetSupportedMessageTypes() =>
        _data.Messages.Select(m => m.Code.Replace('_', '^')).OrderBy(c => c, StringComparer.Ordinal).ToList();

    public Result<IReadOnlyList<string>> Generate(string messageType, int count, GenerationOptions options)
    {
        var structure = _data.FindMessage(messageType);
        if (structure is null)
        {
            return Result<IReadOnlyList<string>>.Failure(Error.Create("UNSUPPORTED_MESSAGE_TYPE",
                $"Message type '{messageType}' cannot be generated. Available: {string.Join(", ", GetSupportedMessageTypes())}."));
        }

        if (!_data.IsVersionSupported(options.Hl7Version))
        {
            return Result<IReadOnlyList<string>>.Failure(Error.Create("UNSUPPORTED_VERSION",
                $"HL7 version '{options.Hl7Version}' is not supported. Supported versions: {string.Join(", ", _data.Versions)}."));
        }

        var seed = options.Seed ?? Random.Shared.Next();
        // A cohort sequence draws its patient from the seed alone, so calls that share the seed and clock (the
        // steps of one workflow run) tell one patient's story; each message type then draws from a source of its own.
        var random = new Random(options.IsCohortSequence ? structure.Code.Aggregate(seed, (hash, c) => unchecked(hash * 31 + c)) : seed);
        var asOf = (options.AsOf ?? DateTimeOffset.UtcNow).UtcDateTime;
        var diagnoses = _diagnoses.GetDiagnosisCodesAsync().GetAwaiter().GetResult();
        var messages = new List<string>(count);
        SyntheticPatient? patient = null;
        for (var i = 0; i < count; i++)
        {
            if (patient is null || !options.IsCohortSequence)
                patient = SyntheticPatient.Create(options.IsCohortSequence ? new Random(seed) : random, options.Type, asOf);
            var context = new MessageContext(random, patient, asOf, structure.Code, options.Hl7Version, diagnoses);
            messages.Add(BuildMessage(structure, options, context));
        }

        return Result<IReadOnlyList<string>>.Success(messages);
    }

    private sealed record MessageContext(
        Random Random, SyntheticPatient Patient, DateTime AsOf, string Structure, string Version, IReadOnlyList<DiagnosisCode> Diagnoses)
    {
        public string Trigger => Structure.Contains('_') ? Structure[(Structure.IndexOf('_') + 1)..] : string.Empty;

        public string Family => Structure.Contains('_') ? Structure[..Structure.IndexOf('_')] : Structure;

        public string ControlId { get; } = "MSG" + Random.Next(10000000, 99999999).ToString(CultureInfo.InvariantCulture);

        public string PlacerId { get; } = "PL" + Random.Next(100000, 999999).ToString(CultureInfo.InvariantCulture);

        public string FillerId { get; } = "FL" + Random.Next(100000, 999999).ToString(CultureInfo.InvariantCulture);

        /// <summary>The message's own time, as written in MSH-7 and the other "now" fields.</summary>
        public string Now { get; } = HL7DateTime.Format(AsOf);

        /// <summary>The attending doctor as an XCN.</summary>
        public string Provider { get; } = $"{Patient.AttendingId}^{Patient.AttendingFamily}^{Patient.AttendingGiven}^^^DR";
    }

    private string BuildMessage(HL7TriggerEvent structure, GenerationOptions options, MessageContext context)
    {
        var groups = structure.Segments.Where(s => s.IsGroup).ToDictionary(s => s.SegmentCode, StringComparer.Ordinal);
        var lines = new List<string>();
        foreach (var entry in structure.Segments.Where(s => !s.IsGroup))
        {
            var definition = _data.FindSegment(entry.SegmentCode);
            if (definition is null) continue;
            if (!HL7v2StructureValidator.IsRequired(entry, groups))
            {
                var probability = options.SegmentProbabilities is { } chosen && chosen.TryGetValue(entry.SegmentCode, out var p)
                    ? p
                    : HL7SegmentStatistics.DefaultProbability(entry.SegmentCode, entry.Optionality, entry.GroupPath);
                if (context.Random.NextDouble() >= probability) continue;
            }

            var repeats = 1;
            if (entry.Repeatability == "Y")
            {
                var (min, max) = HL7SegmentStatistics.DefaultRepeatRange(entry.SegmentCode, entry.Repeatability, definition.Description);
                repeats = options.SegmentRepeatCounts?.GetValueOrDefault(entry.SegmentCode) is { } n and > 0
                    ? n
                    : context.Random.Next(min, max + 1);
            }

            for (var occurrence = 1; occurrence <= repeats; occurrence++)
                lines.Add(BuildSegment(definition, occurrence, context));
        }

        var message = HL7v2Message.Parse(string.Join('\r', lines));
        foreach (var (path, value) in options.FieldDefaults ?? [])
            message.SetValue(path, value);
        foreach (var locked in options.AdhocLockedValues ?? [])
            message.SetValue(locked.FieldPath, locked.Value);
        return message.ToString();
    }

    private string BuildSegment(HL7SegmentDefinition definition, int occurrence, MessageContext context)
    {
        var fields = new string[definition.Fields.Count + 1];
        fields[0] = definition.Code;
        foreach (var field in definition.Fields)
        {
            var value = KnownValue(definition.Code, field.Position, occurrence, context);
            if (value is null && field.Optionality == "R")
                value = ValueOfType(field, occurrence, context);
            fields[field.Position] = value ?? string.Empty;
        }

        var last = fields.Length - 1;
        while (last > 0 && fields[last].Length == 0) last--;
        // MSH-1 is the separator itself and is not written as a field.
        return definition.Code == "MSH"
            ? "MSH|" + string.Join('|', fields.Skip(2).Take(last - 1))
            : string.Join('|', fields.Take(last + 1));
    }

    /// <summary>The value of a field the generator knows the meaning of; null for the others.</summary>
    private static string? KnownValue(string segment, int position, int occurrence, MessageContext c)
    {
        var p = c.Patient;
        var seq = occurrence.ToString(CultureInfo.InvariantCulture);
        var now = c.Now;
        var provider = c.Provider;
        return (segment, position) switch
        {
            ("MSH", 1) => "|",
            ("MSH", 2) => "^~\\&",
            ("MSH", 3) => SendingApplication,
            ("MSH", 4) => SendingFacility,
            ("MSH", 5) => "RECEIVER",
            ("MSH", 6) => "RECEIVERFAC",
            ("MSH", 7) => now,
            // The structure component of MSH-9 came with 2.3.1.
            ("MSH", 9) => c.Version == "2.3" ? $"{c.Family}^{c.Trigger}" : $"{c.Family}^{c.Trigger}^{c.Structure}",
            ("MSH", 10) => c.ControlId,
            ("MSH", 11) => "P",
            ("MSH", 12) => c.Version,
            ("EVN", 1) => c.Trigger,
            ("EVN", 2) or ("EVN", 6) => now,
            ("PID", 1) => "1",
            ("PID", 3) => $"{p.Mrn}^^^{SendingFacility}^MR",
            ("PID", 5) => $"{p.Family}^{p.Given}^{p.Middle}",
            ("PID", 7) => HL7DateTime.Format(p.BirthDate, 8),
            ("PID", 8) => p.Sex,
            ("PID", 11) => $"{p.Street}^^{p.City}^{p.State}^{p.Zip}^USA",
            ("PID", 13) => p.Phone,
            ("PID", 18) => p.Account,
            ("NK1", 1) => seq,
            ("NK1", 2) => $"{p.Family}^{(p.Sex == "F" ? "THOMAS" : "ANNA")}",
            ("NK1", 3) => "SPO^Spouse^HL70063",
            ("NK1", 5) => p.Phone,
            ("PV1", 1) => "1",
            ("PV1", 2) => c.Family == "ADT" && c.Trigger is "A01" or "A03" ? "I" : "O",
            ("PV1", 3) => $"{p.Ward}^{p.Room}^{p.Bed}^{SendingFacility}",
            ("PV1", 4) => "R",
            ("PV1", 7) => provider,
            ("PV1", 10) => "MED",
            ("PV1", 19) => p.VisitNumber,
            ("PV1", 44) => HL7DateTime.Format(p.AdmitTime),
            ("PV1", 45) => c.Trigger == "A03" ? now : null,
            ("OBX", _) => ObservationValue(position, occurrence, c),
            ("AL1", 1) => seq,
            ("AL1", 2) => "DA",
            ("AL1", 3) => occurrence % 2 == 1 ? "70618^Penicillin^RXNORM" : "1191^Aspirin^RXNORM",
            ("DG1", 1) => seq,
            ("DG1", 3) => Diagnosis(c) is { } d ? $"{d.Code}^{d.Description}^I10" : null,
            ("DG1", 6) => c.Family == "ADT" && c.Trigger == "A01" ? "A" : "F",
            ("ORC", 1) => c.Family == "ORU" ? "RE" : "NW",
            ("ORC", 2) or ("OBR", 2) => $"{c.PlacerId}^{SendingApplication}",
            ("ORC", 3) or ("OBR", 3) => $"{c.FillerId}^SYNTHLAB",
            ("ORC", 9) => now,
            ("ORC", 12) or ("OBR", 16) => provider,
            ("OBR", 1) => seq,
            ("OBR", 4) => Panel(c),
            ("OBR", 7) => HL7DateTime.Format(c.AsOf.AddHours(-2)),
            ("OBR", 22) => c.Family == "ORU" ? now : null,
            ("OBR", 25) => c.Family == "ORU" ? "F" : null,
            ("NTE", 1) => seq,
            ("NTE", 3) => "Synthetic test data.",
            ("SCH", 1) => $"{c.PlacerId}^{SendingApplication}",
            ("SCH", 2) => $"{c.FillerId}^SYNTHSCHED",
            ("SCH", 6) => "NEW^New appointment",
            ("SCH", 7) => "ROUTINE^Routine visit",
            ("SCH", 9) => "30",
            ("SCH", 10) => "min",
            ("SCH", 11) => $"^^M30^{HL7DateTime.Format(c.AsOf.Date.AddDays(7).AddHours(10))}^{HL7DateTime.Format(c.AsOf.Date.AddDays(7).AddHours(10).AddMinutes(30))}",
            ("SCH", 16) or ("SCH", 20) or ("AIP", 3) => provider,
            ("SCH", 25) => "Booked",
            ("RGS", 1) or ("AIS", 1) or ("AIG", 1) or ("AIL", 1) or ("AIP", 1) => seq,
            ("AIS", 3) => "99213^Office visit^C4",
            ("AIS", 4) => HL7DateTime.Format(c.AsOf.Date.AddDays(7).AddHours(10)),
            ("AIS", 7) => "30",
            ("AIS", 8) => "min",
            ("AIG", 4) => "PROVIDER^Provider",
            ("AIL", 3) => $"CLINIC1^^^{SendingFacility}",
            ("AIP", 4) => "ATTENDING^Attending",
            ("MSA", 1) => "AA",
            ("MSA", 2) => c.ControlId,
            _ => null,
        };
    }

    private static string? ObservationValue(int position, int occurrence, MessageContext c)
    {
        var tests = c.Family == "ADT" ? Vitals : LabTests;
        var test = tests[(occurrence - 1) % tests.Length];
        // Each field of one OBX draws the same value from a source seeded by the message and the
        // observation's number, so value and flag agree and a seeded run repeats exactly.
        var draw = new Random(int.Parse(c.ControlId[3..], CultureInfo.InvariantCulture) + occurrence * 7919).NextDouble();
        var value = Math.Round(test.Low + (test.High - test.Low) * (draw * 1.3 - 0.15), 1);
        var flag = value < test.Low ? "L" : value > test.High ? "H" : "N";
        return position switch
        {
            1 => occurrence.ToString(CultureInfo.InvariantCulture),
            2 => "NM",
            3 => $"{test.Code}^{test.Text}^LN",
            5 => value.ToString(CultureInfo.InvariantCulture),
            6 => $"{test.Units}^^UCUM",
            7 => $"{test.Low.ToString(CultureInfo.InvariantCulture)}-{test.High.ToString(CultureInfo.InvariantCulture)}",
            8 => flag,
            11 => "F",
            14 => HL7DateTime.Format(c.AsOf.AddHours(-1)),
            _ => null,
        };
    }

    /// <summary>A diagnosis that fits the patient's sex and age, so the clinical checks find nothing odd.</summary>
    private static DiagnosisCode? Diagnosis(MessageContext c)
    {
        var age = c.Patient.AgeAt(c.AsOf);
        var fitting = c.Diagnoses
            .Where(d => (d.Sex is null || d.Sex == c.Patient.Sex) && !(age < d.MinAge) && !(age > d.MaxAge))
            .ToList();
        return fitting.Count == 0 ? null : fitting[c.Random.Next(fitting.Count)];
    }

    private static string Panel(MessageContext c)
    {
        var (code, text) = Panels[c.Random.Next(Panels.Length)];
        return $"{code}^{text}^LN";
    }

    /// <summary>A plausible value of a required field the generator has no meaning for, by its data type.</summary>
    private string ValueOfType(HL7FieldDefinition field, int occurrence, MessageContext c)
    {
        var table = field.TableId is { } id ? _data.FindTable(id) : null;
        return field.DataType switch
        {
            "SI" => occurrence.ToString(CultureInfo.InvariantCulture),
            "NM" => c.Random.Next(1, 100).ToString(CultureInfo.InvariantCulture),
            "DT" => HL7DateTime.Format(c.AsOf, 8),
            "TS" or "DTM" => HL7DateTime.Format(c.AsOf),
            "ID" or "IS" => table?.Values.FirstOrDefault()?.Code ?? "X",
            "CE" or "CWE" => "UNK^Unknown",
            "XCN" => $"{c.Patient.AttendingId}^{c.Patient.AttendingFamily}^{c.Patient.AttendingGiven}",
            "XPN" => $"{c.Patient.Family}^{c.Patient.Given}",
            "CX" or "EI" => c.Random.Next(100000, 999999).ToString(CultureInfo.InvariantCulture),
            "HD" => SendingFacility,
            "PL" => $"{c.Patient.Ward}^{c.Patient.Room}^{c.Patient.Bed}",
            "TQ" => $"^^^{HL7DateTime.Format(c.AsOf)}",
            _ => "SYNTHETIC",
        };
    }
}
