namespace Belrorex.Bridge.Contracts;

/// <summary>The message types the engine builds for one standard.</summary>
public record EngineStandardDto
{
    public required string Standard { get; init; }
    public required IReadOnlyList<string> MessageTypes { get; init; }
}

/// <summary>Builds one message with chosen field values (<c>POST /v1/engine/builder/build</c>).</summary>
public record BuildMessageRequest
{
    public string Standard { get; init; } = "hl7";
    public string MessageType { get; init; } = "ADT^A01";
    public int? Seed { get; init; }
    public string? Hl7Version { get; init; }

    /// <summary>The field values the message must carry (e.g. <c>PID-5.1</c> = <c>DOE</c>); the rest is generated.</summary>
    public List<LockedValueDto>? Fields { get; init; }
}

/// <summary>A built message and the seed that rebuilds it.</summary>
public record BuildMessageResponse
{
    public required string Message { get; init; }
    public required int Seed { get; init; }
}
