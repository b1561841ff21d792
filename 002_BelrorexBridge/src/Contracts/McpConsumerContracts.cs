namespace Belrorex.Bridge.Contracts;

/// <summary>Arguments of the <c>generate_message</c> tool (<c>POST /v3/tools/generate_message</c>).</summary>
public record McpGenerateMessageArgs
{
    public string MessageType { get; init; } = "ADT^A01";
    public string Standard { get; init; } = "hl7";
    public int Count { get; init; } = 1;
    public int? Seed { get; init; }
    public string? Hl7Version { get; init; }
}

/// <summary>What <c>generate_message</c> answers: the messages and the seed that regenerates them.</summary>
public record McpGenerateMessageResult(IReadOnlyList<string> Messages, int Seed);

/// <summary>Arguments of the <c>validate_message</c> tool (<c>POST /v3/tools/validate_message</c>).</summary>
public record McpValidateMessageArgs
{
    public string Message { get; init; } = string.Empty;
    public string Standard { get; init; } = "hl7";

    /// <summary>A vendor profile (<c>vendor.interface</c>) to apply on top, or null.</summary>
    public string? VendorProfile { get; init; }

    /// <summary>Conformance (default), Compatibility or Strict.</summary>
    public string? Mode { get; init; }
}

/// <summary>One finding of <c>validate_message</c>.</summary>
public record McpValidationIssue(string Severity, string Location, string Message, string? RuleId);

/// <summary>What <c>validate_message</c> answers.</summary>
public record McpValidateMessageResult(
    bool IsValid,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<McpValidationIssue> Issues);

/// <summary>Arguments of the <c>deidentify_message</c> tool (<c>POST /v3/tools/deidentify_message</c>).</summary>
public record McpDeidentifyMessageArgs
{
    public string Message { get; init; } = string.Empty;

    /// <summary>Salt for pseudonyms, so one salt gives the same pseudonyms across calls.</summary>
    public string? Salt { get; init; }

    /// <summary>Days every date moves (negative moves back); null leaves dates.</summary>
    public int? DateShiftDays { get; init; }
}

/// <summary>What <c>deidentify_message</c> answers.</summary>
public record McpDeidentifyMessageResult(string Message, int FieldsModified, int DatesShifted, int IdentifiersProcessed);
