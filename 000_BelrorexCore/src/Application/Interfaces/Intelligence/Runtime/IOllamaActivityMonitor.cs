namespace Belrorex.Core.Application.Interfaces.Intelligence.Runtime;

/// <summary>Remembers when on-device AI generation last ran, so an idle daemon can be stopped.</summary>
public interface IOllamaActivityMonitor
{
    /// <summary>When generation last ran; null when none has run since start.</summary>
    DateTimeOffset? LastActivityUtc { get; }

    /// <summary>Records that generation ran now.</summary>
    void RecordActivity();
}
