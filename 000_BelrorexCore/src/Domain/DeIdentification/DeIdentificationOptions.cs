namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>
/// Settings of one de-identification run over a batch of messages.
/// </summary>
public sealed record DeIdentificationOptions
{
    /// <summary>Salt of the pseudonyms; the same salt gives the same pseudonyms. Null draws a random one.</summary>
    public string? Salt { get; init; }

    /// <summary>How far dates are moved; null leaves dates as they are.</summary>
    public TimeSpan? DateShift { get; init; }

    /// <summary>
    /// When true, one value gets one pseudonym across all messages of the run, so records that
    /// belong together still do; when false, each message gets its own pseudonyms.
    /// </summary>
    public bool PreserveRelationships { get; init; } = true;
}
