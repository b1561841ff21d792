using System.Globalization;
using Hl7.Fhir.Model;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// Classifies a <c>FHIR_PROCEDUREVIEW</c> row by its <c>CODE</c> (CPT code)
/// and <c>STATUS</c>, using CPT ranges:
/// <list type="bullet">
///   <item><description>CPT 90000-90099: immunization/vaccine administration ->
///   <see cref="Immunization"/>.</description></item>
///   <item><description>CPT 96000-96549: drug administration ->
///   <see cref="MedicationAdministration"/>.</description></item>
///   <item><description>CPT 10000-69999: performed clinical procedure ->
///   <see cref="Procedure"/>.</description></item>
///   <item><description>CPT 70000-89999 (radiology, pathology/lab):
///   status 'C' (completed) -> <see cref="Procedure"/>; anything else ->
///   <see cref="ServiceRequest"/>.</description></item>
///   <item><description>No code, a non-numeric code, or any other numeric
///   code: <see cref="Procedure"/>.</description></item>
/// </list>
/// A site whose orders don't follow this code-range convention substitutes its
/// own <see cref="IRowClassifier{TResource}"/> without touching
/// <see cref="CentricityProcedureTransformer"/>.
/// </summary>
public sealed class CptRangeProcedureClassifier : IRowClassifier<Procedure>
{
    private const string CodeColumn = "CODE";
    private const string StatusColumn = "STATUS";
    private const string CompletedStatus = "C";

    public Type? Classify(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var codeRaw = row.Get<string>(CodeColumn);
        // Parsing uses the invariant culture with integer style, so "99213" parses, while "0001F"
        // or "J1234" fall back to Procedure.
        if (string.IsNullOrWhiteSpace(codeRaw) || !int.TryParse(codeRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cptCode))
        {
            // No code, or a non-numeric code: default to Procedure.
            return typeof(Procedure);
        }

        // The order of checks matters only for readability, since the ranges do not overlap.
        // 90100-95999 and 96550-99999 fall through to Procedure.
        if (cptCode is >= 90000 and <= 90099)
        {
            return typeof(Immunization);
        }

        if (cptCode is >= 96000 and <= 96549)
        {
            return typeof(MedicationAdministration);
        }

        if (cptCode is >= 10000 and <= 69999)
        {
            return typeof(Procedure);
        }

        // A code such as 71045 with STATUS "c" counts as completed, because the comparison ignores
        // case.
        if (cptCode is >= 70000 and <= 89999)
        {
            // Radiology and pathology/lab: a completed row was performed,
            // anything else is still an order.
            return IsCompleted(row) ? typeof(Procedure) : typeof(ServiceRequest);
        }

        // Any other numeric code defaults to Procedure.
        return typeof(Procedure);
    }

    private static bool IsCompleted(ResourceRow row)
    {
        var status = row.Get<string>(StatusColumn);
        // A null or blank STATUS is never equal to "C", so such rows become ServiceRequest.
        return string.Equals(status, CompletedStatus, StringComparison.OrdinalIgnoreCase);
    }
}
