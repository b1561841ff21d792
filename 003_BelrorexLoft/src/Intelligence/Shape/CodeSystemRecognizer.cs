namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Code-system recognition.
///
/// A declared system — a V2 coding-system mnemonic, a FHIR canonical URL or an OID — is
/// reduced to one canonical concept value, so "the same system, declared different ways"
/// maps to a single element. The alias vocabulary is <see cref="DeclaredSystems"/>.
///
/// Recognition is conservative: an unrecognized declaration is <b>recorded, never
/// discarded</b> — as <c>declared-custom:</c> plus the declared string — and a value whose
/// format suggests a system is labelled with the <c>inferred-format:</c> marker, never as
/// controlled-vocabulary membership.
/// </summary>
public sealed class CodeSystemRecognizer
{
    /// <summary>Canonical concept value when no system is recognized.</summary>
    public const string Unrecognized = "";

    // Canonical concept values — the display names, not the bare OIDs.
    public const string Icd9 = "ICD-9-CM";
    public const string Icd10 = "ICD-10-CM";
    public const string Loinc = "LOINC";
    public const string RxNorm = "RxNorm";
    public const string Snomed = "SNOMED-CT";
    public const string Ndc = "NDC";
    public const string CptHcpcs = "CPT-HCPCS";
    public const string Local = "local";

    /// <summary>Prefix for a value-inferred system label; shape-only, never a vocabulary assertion.</summary>
    public const string InferredPrefix = "inferred-format:";

    /// <summary>Prefix for a declared-but-unrecognized custom system; the recorded string follows verbatim, NEVER normalized.</summary>
    public const string CustomDeclarationPrefix = "declared-custom:";

    /// <summary>Declared-system aliases (case-insensitive) and the canonical value each reduces to.</summary>
    private static readonly Dictionary<string, string> DeclaredSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i9"] = Icd9,
        ["i9c"] = Icd9,
        ["icd9"] = Icd9,
        ["icd-9"] = Icd9,
        ["icd9cm"] = Icd9,
        ["i10"] = Icd10,
        ["i10c"] = Icd10,
        ["icd10"] = Icd10,
        ["icd-10"] = Icd10,
        ["icd10cm"] = Icd10,
        ["ln"] = Loinc,
        ["loinc"] = Loinc,
        ["rxnorm"] = RxNorm,
        ["rxn"] = RxNorm,
        ["sct"] = Snomed,
        ["snm"] = Snomed,
        ["snomedct"] = Snomed,
        ["snomed-ct"] = Snomed,
        ["ndc"] = Ndc,
        ["c4"] = CptHcpcs,
        ["cpt"] = CptHcpcs,
        ["cpt4"] = CptHcpcs,
        ["hcpcs"] = CptHcpcs,
        ["hpc"] = CptHcpcs,
        ["l"] = Local,
        ["99zzz"] = Local,
        ["bk"] = Icd9,
        ["bf"] = Icd9,
        ["abk"] = Icd10,
        ["abf"] = Icd10,
        ["hc"] = CptHcpcs,
        ["http://loinc.org"] = Loinc,
        ["http://snomed.info/sct"] = Snomed,
        ["http://www.nlm.nih.gov/research/umls/rxnorm"] = RxNorm,
        ["http://hl7.org/fhir/sid/icd-9-cm"] = Icd9,
        ["http://hl7.org/fhir/sid/icd-10-cm"] = Icd10,
        ["http://hl7.org/fhir/sid/ndc"] = Ndc,
        ["http://www.ama-assn.org/go/cpt"] = CptHcpcs,
        ["2.16.840.1.113883.6.1"] = Loinc,
        ["2.16.840.1.113883.6.96"] = Snomed,
        ["2.16.840.1.113883.6.88"] = RxNorm,
        ["2.16.840.1.113883.6.103"] = Icd9,
        ["2.16.840.1.113883.6.90"] = Icd10,
        ["2.16.840.1.113883.6.69"] = Ndc,
        ["2.16.840.1.113883.6.12"] = CptHcpcs,
    };

    /// <summary>
    /// Canonicalizes a <b>declared</b> system reference. Recognized aliases reduce to
    /// the canonical concept value; an unrecognized <i>declaration</i> yields
    /// <c>declared-custom:</c> plus the declared string <b>verbatim</b>. Without a
    /// declaration the value's format is inspected; if that yields nothing either, the
    /// result is the empty string.
    /// </summary>
    public string Recognize(string? declaredSystem, string? value)
    {
        // A declaration that is only whitespace counts as none, so value inference takes over. A
        // real declaration is never inferred from the value, even if the alias is unknown.
        var declared = declaredSystem?.Trim();
        if (!string.IsNullOrEmpty(declared))
        {
            // The lookup ignores case, but the custom label keeps the trimmed declaration exactly
            // as given. For example, "MyCodes" becomes "declared-custom:MyCodes".
            return DeclaredSystems.TryGetValue(declared, out var canonical)
                ? canonical
                : CustomDeclarationPrefix + declared;
        }

        var inferred = InferFromValue(value);
        return inferred == Unrecognized ? Unrecognized : InferredPrefix + inferred;
    }

    /// <summary>
    /// Value-format inference, used only when no declaration is present — a
    /// shape-only label, never an assertion of controlled-vocabulary membership or plausibility.
    /// </summary>
    public string InferFromValue(string? value)
    {
        var trimmed = value?.Trim();
        // Values longer than 20 characters are never classified.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 20)
        {
            return Unrecognized;
        }

        // The order matters because shapes overlap. NDC needs two hyphens and LOINC exactly one,
        // so "12345-678-9" is NDC and "2345-7" is LOINC. ICD-10 is tried before ICD-9 so that
        // "E11" counts as ICD-10.
        if (IsNdc(trimmed)) return Ndc;
        if (IsLoinc(trimmed)) return Loinc;
        if (IsIcd10(trimmed)) return Icd10;
        if (IsIcd9(trimmed)) return Icd9;
        return Unrecognized;
    }

    /// <summary>
    /// NDC product shape — three hyphenated digit groups: labeler 4-5 / product 3-4 /
    /// package 1-2.
    /// </summary>
    private static bool IsNdc(string v)
    {
        var groups = v.Split('-');
        if (groups.Length != 3)
        {
            return false;
        }

        if (!groups.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)))
        {
            return false;
        }

        return groups[0].Length is 4 or 5 && groups[1].Length is 3 or 4 && groups[2].Length is 1 or 2;
    }

    /// <summary>LOINC code shape — digits, a hyphen, and one check digit.</summary>
    private static bool IsLoinc(string v)
    {
        var hyphen = v.IndexOf('-');
        // The hyphen must come second to last with at least one digit before it. For example,
        // "2345-7" passes and "2345-" fails.
        if (hyphen < 1 || hyphen != v.Length - 2)
        {
            return false;
        }

        return v[..hyphen].All(char.IsAsciiDigit) && char.IsAsciiDigit(v[^1]);
    }

    /// <summary>
    /// ICD-10-CM shape: letter (not <c>V</c>) + digit + alphanumeric, optionally followed
    /// by a dot and 1-4 alphanumerics.
    /// </summary>
    private static bool IsIcd10(string v)
    {
        // Codes starting with V are excluded here, so a value like "V20" is never labelled ICD-10.
        if (v.Length < 3 || !char.IsAsciiLetter(v[0]) || v[0] is 'V' or 'v')
        {
            return false;
        }

        if (!char.IsAsciiDigit(v[1]) || !char.IsAsciiLetterOrDigit(v[2]))
        {
            return false;
        }

        if (v.Length == 3)
        {
            return true;
        }

        // Dotted extension: X.Y(YY) — a lone "H25." is not a code.
        return v[3] == '.' && v.Length >= 5 && v.Length <= 8 && v[4..].All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// ICD-9-CM shape — <c>E</c>-codes (E + 3 digits, optional dotted 1-2 digits) and
    /// dotted numeric codes (3 digits + 1-2). Undotted numbers are not taken as codes.
    /// </summary>
    private static bool IsIcd9(string v)
    {
        // v is non-empty here because InferFromValue rejected empty values. A bare "E" gives an
        // empty lead and fails the check.
        if (v[0] is 'E' or 'e')
        {
            return IsDottedNumeric(v[1..], 3, 3);
        }

        // An undotted "250" is rejected, while "250.01" is accepted.
        return v.Contains('.') && IsDottedNumeric(v, 3, 3);
    }

    private static bool IsDottedNumeric(string v, int minLead, int maxLead)
    {
        var dot = v.IndexOf('.');
        var lead = dot < 0 ? v : v[..dot];
        var tail = dot < 0 ? string.Empty : v[(dot + 1)..];

        if (lead.Length < minLead || lead.Length > maxLead || !lead.All(char.IsAsciiDigit))
        {
            return false;
        }

        if (dot < 0)
        {
            return true;
        }

        // The tail must be one or two digits, so "250." with nothing after the dot fails.
        return tail.Length is >= 1 and <= 2 && tail.All(char.IsAsciiDigit);
    }
}
