/*
 * Turns one raw HL7 message into a list that holds at most one compliance event. Extract splits
 * the text into segments and requires the first to be an MSH with at least nine fields. It reads
 * the trigger event from the second caret component of MSH-9 and the message time from MSH-7, and
 * it needs a patient id from PID-3. It then builds an admission, discharge, order or result event
 * according to the trigger. The static helpers ExtractField and ParseTimestamp serve every branch,
 * and ParseTimestamp returns DateTimeOffset.MinValue on failure, which the discharge and result
 * branches replace with the message time.
 */
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Extracts compliance-relevant data from raw HL7 messages.
/// Pure data transformation — no database or transport dependencies.
/// </summary>
public sealed class ComplianceDataExtractor : IComplianceDataExtractor
{
    public List<ComplianceEvent> Extract(string rawHl7)
    {
        // Every early return hands back this empty list, so unusable input gives an empty list
        // rather than null.
        var events = new List<ComplianceEvent>();

        if (string.IsNullOrWhiteSpace(rawHl7))
            return events;

        // Splitting on both CR and LF with RemoveEmptyEntries accepts CR, LF or CRLF segment
        // endings and drops blank lines.
        var segments = rawHl7.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return events;

        // Parse MSH to determine message type and timestamp
        var msh = segments[0].Split('|');
        // Because the field separator itself counts as MSH-1, msh[8] is MSH-9, so nine pieces are
        // the minimum for the message type to exist.
        if (msh.Length < 9 || msh[0] != "MSH")
            return events;

        var messageTypeField = msh.Length > 8 ? msh[8] : "";
        // For example, "ADT^A01^ADT_A01" gives "A01", while a value with no caret such as "ADT"
        // gives "", which matches no case and so produces no event.
        var messageType = messageTypeField.Contains('^')
            ? messageTypeField.Split('^')[1]
            : "";

        // msh[6] is MSH-7, and an unparsable value leaves MinValue as the event timestamp.
        var messageTimestamp = ParseTimestamp(msh.Length > 6 ? msh[6] : "");
        // Only the first PID segment is read, and only its first component, so "12345^^^HOSP^MR"
        // yields "12345".
        var patientId = ExtractField(segments, "PID", 3);

        if (string.IsNullOrEmpty(patientId))
            return events;

        switch (messageType)
        {
            case "A01":
            // A04 is handled exactly like A01.
            case "A04":
                events.Add(BuildAdmissionEvent(segments, patientId, messageTimestamp, messageType));
                break;

            case "A03":
                // PV1-45 supplies the discharge time, and the message time is used when that field
                // is missing or invalid.
                var dischargeTimestamp = ParseTimestamp(ExtractField(segments, "PV1", 45));
                events.Add(new DischargeEvent
                {
                    PatientId = patientId,
                    Timestamp = messageTimestamp,
                    DischargeTimestamp = dischargeTimestamp != DateTimeOffset.MinValue
                        ? dischargeTimestamp
                        : messageTimestamp,
                    MessageType = messageType
                });
                break;

            case "O01":
                // An order event is recorded only when ORC-2 has a value.
                var orderId = ExtractField(segments, "ORC", 2);
                if (!string.IsNullOrEmpty(orderId))
                {
                    // The priority comes from ORC-7 normalised by ExtractPriority, and LabType is
                    // the first component of OBR-4.
                    events.Add(new OrderEvent
                    {
                        PatientId = patientId,
                        Timestamp = messageTimestamp,
                        OrderId = orderId,
                        Priority = ExtractPriority(ExtractField(segments, "ORC", 7)),
                        LabType = ExtractField(segments, "OBR", 4),
                        MessageType = messageType
                    });
                }
                break;

            case "R01":
                // OBR-3 is preferred, with OBR-2 used when OBR-3 is empty.
                var resultOrderId = ExtractField(segments, "OBR", 3);
                if (string.IsNullOrEmpty(resultOrderId))
                    resultOrderId = ExtractField(segments, "OBR", 2);

                if (!string.IsNullOrEmpty(resultOrderId))
                {
                    // OBR-22 gives the result time, and the message time is used when it does not
                    // parse.
                    var resultTimestamp = ParseTimestamp(ExtractField(segments, "OBR", 22));
                    events.Add(new ResultEvent
                    {
                        PatientId = patientId,
                        Timestamp = messageTimestamp,
                        OrderId = resultOrderId,
                        ResultTimestamp = resultTimestamp != DateTimeOffset.MinValue
                            ? resultTimestamp
                            : messageTimestamp,
                        MessageType = messageType
                    });
                }
                break;
        }

        return events;
    }

    /// <summary>
    /// Gathers patient class from PV1-2, payer from IN1-4, an age group from PID-7, and the code of
    /// every DG1 segment.
    /// </summary>
    private static AdmissionEvent BuildAdmissionEvent(
        string[] segments, string patientId, DateTimeOffset timestamp, string messageType)
    {
        var patientClass = ExtractField(segments, "PV1", 2);
        var payer = ExtractField(segments, "IN1", 4);

        // Extract age group from DOB (PID-7) relative to message timestamp
        var dob = ExtractField(segments, "PID", 7);
        var ageGroup = ComputeAgeGroup(dob, timestamp);

        // Collect diagnosis codes from DG1 segments
        var diagnosisCodes = new List<string>();
        foreach (var segment in segments)
        {
            // All DG1 segments are scanned here, whereas ExtractField stops at the first match.
            if (!segment.StartsWith("DG1|")) continue;
            var fields = segment.Split('|');
            if (fields.Length <= 3 || string.IsNullOrEmpty(fields[3])) continue;
            // Only the code component is kept, so "I10^Essential hypertension" adds "I10".
            var code = fields[3].Split('^')[0];
            if (!string.IsNullOrEmpty(code))
                diagnosisCodes.Add(code);
        }

        // An empty PV1-2 defaults the patient class to "I", and Payer is "" when there is no IN1
        // segment.
        return new AdmissionEvent
        {
            PatientId = patientId,
            Timestamp = timestamp,
            MessageType = messageType,
            PatientClass = string.IsNullOrEmpty(patientClass) ? "I" : patientClass,
            DiagnosisCodes = diagnosisCodes,
            AgeGroup = ageGroup,
            Payer = payer
        };
    }

    /// <summary>
    /// Extracts a specific field from a segment. Handles caret-delimited
    /// components (returns first component only).
    /// </summary>
    internal static string ExtractField(string[] segments, string segmentId, int fieldIndex)
    {
        // Returns the wanted field from the first segment with this id that is long enough,
        // skipping any shorter segment with the same id, and returns "" when no segment qualifies.
        foreach (var segment in segments)
        {
            // Appending "|" stops an id such as "OBR" from matching a longer segment id that
            // merely starts with it.
            if (!segment.StartsWith(segmentId + "|")) continue;

            var fields = segment.Split('|');
            if (fields.Length <= fieldIndex) continue;

            var field = fields[fieldIndex];
            return field.Contains('^') ? field.Split('^')[0] : field;
        }

        return "";
    }

    /// <summary>
    /// Normalizes ORC-7 priority field to S/A/R HL7 standard values.
    /// </summary>
    private static string ExtractPriority(string priorityField)
    {
        var value = priorityField.Contains('^')
            ? priorityField.Split('^')[0]
            : priorityField;

        // For example, " stat " becomes "S" and "asap" becomes "A", while anything else, including
        // an empty field, becomes "R".
        return value.Trim().ToUpperInvariant() switch
        {
            "S" or "STAT" => "S",
            "A" or "ASAP" => "A",
            _ => "R"
        };
    }

    /// <summary>
    /// Parses an HL7 timestamp (YYYYMMDDHHMMSS or YYYYMMDD) into DateTimeOffset.
    /// Any timezone offset is ignored and the value is read as UTC.
    /// </summary>
    internal static DateTimeOffset ParseTimestamp(string hl7Timestamp)
    {
        if (string.IsNullOrEmpty(hl7Timestamp))
            return DateTimeOffset.MinValue;

        // Take the first component; a timezone suffix (e.g., "20260401120000-0500") is not parsed
        var value = hl7Timestamp.Split('^')[0].Trim();

        // A value shorter than eight characters cannot hold YYYYMMDD.
        if (value.Length < 8)
            return DateTimeOffset.MinValue;

        if (int.TryParse(value.AsSpan(0, 4), out var year) &&
            int.TryParse(value.AsSpan(4, 2), out var month) &&
            int.TryParse(value.AsSpan(6, 2), out var day))
        {
            // Missing or non-numeric time parts become 0, so "202604011230" parses to 12:30:00.
            var hour = value.Length >= 10 && int.TryParse(value.AsSpan(8, 2), out var h) ? h : 0;
            var minute = value.Length >= 12 && int.TryParse(value.AsSpan(10, 2), out var m) ? m : 0;
            var second = value.Length >= 14 && int.TryParse(value.AsSpan(12, 2), out var s) ? s : 0;

            try
            {
                // An impossible date such as month 13 throws, and the catch maps that to MinValue.
                return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
            }
            catch
            {
                return DateTimeOffset.MinValue;
            }
        }

        return DateTimeOffset.MinValue;
    }

    private static string? ComputeAgeGroup(string dob, DateTimeOffset referenceDate)
    {
        // A date of birth that is empty or too short to hold YYYYMMDD gives no age group.
        if (string.IsNullOrEmpty(dob) || dob.Length < 8)
            return null;

        var birthDate = ParseTimestamp(dob);
        if (birthDate == DateTimeOffset.MinValue)
            return null;

        // The birthday adjustment works like this: with a reference date of 2026-03-01 and a birth
        // date of 2000-06-15, the age starts at 26; day of year 60 is less than 167, so it becomes
        // 25, which falls in "18-39".
        var age = referenceDate.Year - birthDate.Year;
        if (referenceDate.DayOfYear < birthDate.DayOfYear)
            age--;

        // The bands are under 18, 18–39, 40–64, and 65 or older.
        return age switch
        {
            < 18 => "Pediatric",
            < 40 => "18-39",
            < 65 => "40-64",
            _ => "65+"
        };
    }
}
