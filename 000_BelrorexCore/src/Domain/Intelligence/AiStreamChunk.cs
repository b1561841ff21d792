namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// One piece of a streamed AI answer: a text delta, or the terminal chunk (<see cref="Done"/>) that
/// carries the token count or an error.
/// </summary>
public sealed record AiStreamChunk
{
    /// <summary>Text added by this chunk; empty on a terminal chunk.</summary>
    public string Delta { get; init; } = string.Empty;

    /// <summary>True on the last chunk of a stream.</summary>
    public bool Done { get; init; }

    /// <summary>Tokens used by the whole call; set on the terminal chunk.</summary>
    public int TokensUsed { get; init; }

    /// <summary>Error that ended the stream, or null.</summary>
    public string? Error { get; init; }

    /// <summary>A text delta.</summary>
    public static AiStreamChunk Text(string delta) => new() { Delta = delta };

    /// <summary>The successful end of a stream.</summary>
    public static AiStreamChunk Final(int tokensUsed) => new() { Done = true, TokensUsed = tokensUsed };

    /// <summary>A stream that ended with an error.</summary>
    public static AiStreamChunk Failure(string error) => new() { Done = true, Error = error };
}
