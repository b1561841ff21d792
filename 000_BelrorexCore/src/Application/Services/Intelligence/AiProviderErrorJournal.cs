using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>In-memory journal of AI provider failures; keeps the most recent one.</summary>
public sealed class AiProviderErrorJournal : IAiProviderErrorJournal
{
    private readonly TimeProvider _timeProvider;
    private AiProviderErrorEntry? _last;

    public AiProviderErrorJournal(TimeProvider? timeProvider = null) =>
        _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>The most recent failure, or null when none was recorded.</summary>
    public AiProviderErrorEntry? Last => Volatile.Read(ref _last);

    /// <inheritdoc />
    public void Record(string provider, string message) =>
        Volatile.Write(ref _last, new AiProviderErrorEntry(provider, message, _timeProvider.GetUtcNow()));
}

/// <summary>One recorded AI provider failure.</summary>
public sealed record AiProviderErrorEntry(string Provider, string Message, DateTimeOffset OccurredAt);
