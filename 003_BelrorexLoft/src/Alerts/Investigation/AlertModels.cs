namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Internal Alert subject.
/// </summary>
public record AlertSubject
{
    /// <summary>Human-readable subject label, for example a patient display name.</summary>
    public required string Label { get; init; }

    /// <summary>Optional coded value, for example a SNOMED-CT Procedure code.</summary>
    public string? Code { get; init; }

    /// <summary>Optional coding system URI.</summary>
    public string? CodingSystem { get; init; }
}

/// <summary>Optional concrete FHIR or CQL evidence link. Links never replace source rule semantics.</summary>
public record AlertEvidenceLocator
{
    /// <summary>The kind of evidence locator, for example ElementDefinition, CQLExpression, or Instance.</summary>
    public required string Kind { get; init; }

    /// <summary>The concrete path surfaced by the engine.</summary>
    public required string Path { get; init; }

    /// <summary>Optional human-readable label for the locator.</summary>
    public string? DisplayLabel { get; init; }
}

/// <summary>Identifies the rule or its authority context without overriding rule versioning rules.</summary>
public record AlertRuleReference
{
    /// <summary>The identifier of the cited rule (for example, a CQL define name path).</summary>
    public required string Id { get; init; }

    /// <summary>The rule source, for example a profile CanonicalUrl or an inline cqlDefine block.</summary>
    public required string Source { get; init; }

    /// <summary>A display label for the authority that asserted the rule (for example an IG name + version).</summary>
    public required string AuthorityLabel { get; init; }

    /// <summary>The rule version asserted by its authority, when available.</summary>
    public string? AuthorityVersion { get; init; }
}

/// <summary>One advisory Internal Alert finding.</summary>
public record AlertFindingRecord
{
    /// <summary>The unique identifier of the alert finding.</summary>
    public required Guid Id { get; init; }

    /// <summary>The clinical person, artefact, or context subject cited by the alert (none for global rules).</summary>
    public AlertSubject? Subject { get; init; }

    /// <summary>The concrete source locator — the resource path this finding cites.</summary>
    public required AlertEvidenceLocator Locator { get; init; }

    /// <summary>The literal observed (evaluation) value the rule projected from.</summary>
    public required string Observed { get; init; }

    /// <summary>The standards-defined expected value, or null when no expected is asserted.</summary>
    public string? Expected { get; init; }

    /// <summary>The rule version pin — identifies the asserting authority.</summary>
    public required AlertRuleReference Rule { get; init; }

    /// <summary>The description of the potential impact on clinical outcomes (null when not applicable).</summary>
    public string? PotentialImpact { get; init; }

    /// <summary>The human-readable advisory message.</summary>
    public required string Message { get; init; }
}
