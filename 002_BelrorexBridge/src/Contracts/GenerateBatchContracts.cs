namespace Belrorex.Bridge.Contracts;

/// <summary>A batch of generation requests (<c>POST /v1/engine/generate/batch</c>) run under one seed.</summary>
public record GenerateBatchRequest
{
    /// <summary>What to generate, item by item.</summary>
    public List<GenerateBatchItem> Items { get; init; } = [];

    /// <summary>The batch seed; item <c>i</c> is generated with seed + i. Null draws one.</summary>
    public int? Seed { get; init; }

    /// <summary>The HL7 version for every item; null is the engine default.</summary>
    public string? Hl7Version { get; init; }

    /// <summary>The patients' age band (e.g. <c>Adult</c>, <c>Pediatric</c>); unknown values mean adult.</summary>
    public string? PatientType { get; init; }
}

/// <summary>One item of a generation batch.</summary>
public record GenerateBatchItem
{
    public string Standard { get; init; } = "hl7";
    public string MessageType { get; init; } = "ADT^A01";
    public int Count { get; init; } = 1;
}

/// <summary>The outcome of one batch item: its messages, or the error that stopped it.</summary>
public record GenerateBatchItemResult
{
    public required string Standard { get; init; }
    public required string MessageType { get; init; }
    public required int Seed { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
    public ApiError? Error { get; init; }
}

/// <summary>The outcome of a generation batch, item by item in request order.</summary>
public record GenerateBatchResponse
{
    public required IReadOnlyList<GenerateBatchItemResult> Items { get; init; }
    public required int TotalMessages { get; init; }
    public required int Seed { get; init; }
}
