/*
 * Maps one validation result to a single catch category. Categorize narrows the issues to errors
 * when any exist and hands X12 payloads to CategorizeX12 first. When that returns null, it falls
 * through to the location-head checks and then the missing-required checks. LocationHead turns
 * each issue location into an upper-cased head, which is compared ordinally against the static
 * head sets. The lookup tables are never written after initialization, so calls share no mutable
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Priority ladder that classifies a validation catch into a single category.
/// </summary>
/// <remarks>
/// X12 payloads are classified by rule id and transaction set first. Otherwise medication heads
/// are checked before lab heads, lab heads before identity heads, and identity heads before
/// missing-required issues. The ordering here is the agreed contract; reordering it changes demo numbers.
/// </remarks>
public sealed class CatchCategorizer : ICatchCategorizer
{
    // Clinical line-item heads that indicate medication content.
    private static readonly HashSet<string> MedicationHeads = new(StringComparer.Ordinal)
    {
        "RXE", "RXO", "RXA", "RXD", "RXR", "RXC",
        "MEDICATIONREQUEST", "MEDICATIONADMINISTRATION",
        "MEDICATIONDISPENSE", "MEDICATIONSTATEMENT"
    };

    private static readonly HashSet<string> LabHeads = new(StringComparer.Ordinal)
    {
        "OBR", "OBX", "SPM", "OBSERVATION", "DIAGNOSTICREPORT"
    };

    private static readonly HashSet<string> IdentityHeads = new(StringComparer.Ordinal)
    {
        "PID", "PD1", "NK1", "PATIENT"
    };

    public CatchCategory Categorize(ValidationResult validation, string messageType)
    {
        if (validation == null || validation.Issues.Count == 0)
            return CatchCategory.Other;

        // Prefer errors; fall back to all issues if a payload has no errors.
        var issues = validation.Issues
            .Where(i => i.Severity == ValidationSeverity.Error)
            .ToList();
        // When no issue is an error, all issues of any severity are used, so a payload with only
        // warnings still gets classified.
        if (issues.Count == 0)
            issues = validation.Issues.ToList();

        // The standard comparison ignores case, so "x12" also matches. A null from CategorizeX12
        // falls through, so an X12 payload with unrecognized rule ids and message type can still
        // land in a clinical category or Other.
        if (IsX12(validation))
        {
            var x12Category = CategorizeX12(issues, messageType);
            if (x12Category != null)
                return x12Category.Value;
        }

        // Blank locations become the empty string, which matches none of the head sets.
        var heads = issues
            .Select(i => LocationHead(i.Location))
            .ToHashSet(StringComparer.Ordinal);

        // The first match wins, so issues touching both RXE and OBX yield
        // MedicationOrderMalformed.
        if (heads.Overlaps(MedicationHeads)) return CatchCategory.MedicationOrderMalformed;
        if (heads.Overlaps(LabHeads)) return CatchCategory.LabResultCorrupted;
        if (heads.Overlaps(IdentityHeads)) return CatchCategory.PatientIdentityMismatch;
        // This is reached only when no head matched. For example, location "PV1.3" with the
        // message "Field is required" yields CriticalFieldMissing.
        if (issues.Any(IsMissingRequired)) return CatchCategory.CriticalFieldMissing;

        return CatchCategory.Other;
    }

    private static bool IsX12(ValidationResult validation)
    {
        // Categorize returns before this call when validation is null.
        return string.Equals(validation!.Standard, "X12", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> X12EnvelopeRuleIds = new(StringComparer.Ordinal)
    {
        "X12-ISA-LENGTH", "X12-ENVELOPE", "X12-PARSE"
    };

    private static readonly HashSet<string> X12ClaimTransactionSetIds = new(StringComparer.Ordinal)
    {
        "837"
    };

    private static readonly HashSet<string> X12RemittanceTransactionSetIds = new(StringComparer.Ordinal)
    {
        "835"
    };

    private static readonly HashSet<string> X12AckTransactionSetIds = new(StringComparer.Ordinal)
    {
        "999", "277"
    };

    private const string X12ClaimProfessionalPrefix = "X12-837P-";
    private const string X12ClaimInstitutionalPrefix = "X12-837I-";
    private const string X12RemittancePrefix = "X12-835-";
    private const string X12AckImplementationPrefix = "X12-999-";
    private const string X12AckClaimStatusPrefix = "X12-277-";

    private static CatchCategory? CategorizeX12(List<ValidationIssue> issues, string? messageType)
    {
        // Null and empty rule ids are dropped here, so the later r! dereferences only see
        // non-empty strings.
        var ruleIds = issues
            .Select(i => i.RuleId)
            .Where(r => !string.IsNullOrEmpty(r))
            .ToList();

        // Envelope parse / ISA length beats all X12 family hints (demo priority ladder).
        if (ruleIds.Any(r => X12EnvelopeRuleIds.Contains(r!)))
            return CatchCategory.X12EnvelopeIntegrityFailure;

        // The prefix checks are ordinal and case-sensitive, so "x12-837p-..." would not match.
        if (ruleIds.Any(r => r!.StartsWith(X12ClaimProfessionalPrefix, StringComparison.Ordinal)
            || r.StartsWith(X12ClaimInstitutionalPrefix, StringComparison.Ordinal)))
            return CatchCategory.X12ClaimStructuralFailure;

        if (ruleIds.Any(r => r!.StartsWith(X12RemittancePrefix, StringComparison.Ordinal)))
            return CatchCategory.X12RemittanceStructuralFailure;

        if (ruleIds.Any(r => r!.StartsWith(X12AckImplementationPrefix, StringComparison.Ordinal)
            || r.StartsWith(X12AckClaimStatusPrefix, StringComparison.Ordinal)))
            return CatchCategory.X12AcknowledgmentStructuralFailure;

        // The message type is consulted only when no rule id matched a family. For example, rule
        // "X12-GENERIC" with messageType "835" gives a remittance failure.
        if (messageType != null)
        {
            if (X12ClaimTransactionSetIds.Contains(messageType))
                return CatchCategory.X12ClaimStructuralFailure;
            if (X12RemittanceTransactionSetIds.Contains(messageType))
                return CatchCategory.X12RemittanceStructuralFailure;
            if (X12AckTransactionSetIds.Contains(messageType))
                return CatchCategory.X12AcknowledgmentStructuralFailure;
        }

        // Returning null hands control back to the clinical head checks in Categorize.
        return null;
    }

    private static string LocationHead(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return string.Empty;
        var dot = location.IndexOf('.');
        // The head is the text before the first dot, so " obx .5" becomes "OBX" after trimming and
        // upper-casing. A leading dot (dot == 0) keeps the whole string, so ".PID" stays ".PID"
        // and matches nothing.
        var head = dot > 0 ? location[..dot] : location;
        return head.Trim().ToUpperInvariant();
    }

    private static bool IsMissingRequired(ValidationIssue issue)
    {
        // Tokens are matched as case-insensitive substrings of the rule id or message, so
        // "MISSING-SEG" and "not required" both count.
        return Contains(issue.RuleId, "required") || Contains(issue.RuleId, "missing")
            || Contains(issue.Message, "required") || Contains(issue.Message, "missing");
    }

    private static bool Contains(string? value, string token)
        => value != null && value.Contains(token, StringComparison.OrdinalIgnoreCase);
}
