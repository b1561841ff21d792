using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>What the host knows about itself when it places a capability: its topology, provider and resources.</summary>
public sealed record LumenHostEvidence
{
    /// <summary>The topology the configuration declares (the provider's declared locus).</summary>
    public required LumenTopology ConfiguredTopology { get; init; }

    /// <summary>The topology the host really runs (the locus of the provider's endpoint).</summary>
    public required LumenTopology EffectiveTopology { get; init; }
    public required bool AiEnabled { get; init; }
    public required LumenProviderEvidence Provider { get; init; }
    public required LumenResourceEvidence Resources { get; init; }
    public required DateTimeOffset CapturedAt { get; init; }
}

/// <summary>What is known of the active provider, and from where.</summary>
public sealed record LumenProviderEvidence
{
    public required string ProviderId { get; init; }
    public string? Model { get; init; }
    public required LumenProviderEvidenceSource Source { get; init; }
    public bool CompletionHealthy { get; init; }
    public bool ChatCompletion { get; init; }
    public bool StructuredOutput { get; init; }
    public bool NativeToolCalling { get; init; }
    public bool MultiStep { get; init; }
    public int? MultiStepCanaryPasses { get; init; }
    public required int MultiStepCanaryRequired { get; init; }
    public int? ServedContextTokens { get; init; }
    public double? TimeToFirstTokenMilliseconds { get; init; }
    public double? SustainedTokensPerSecond { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public DateTimeOffset? StaleAfter { get; init; }
    public bool IsStale { get; init; }
    public string? Detail { get; init; }
}

/// <summary>Where provider evidence came from; <see cref="None"/> when nothing is known.</summary>
public enum LumenProviderEvidenceSource
{
    None,
    ProviderContract,
    Catalog,
    ServerProbe
}

/// <summary>The host's resources as observed.</summary>
public sealed record LumenResourceEvidence
{
    public required LumenResourcePressure MemoryPressure { get; init; }
    public long? TotalMemoryBytes { get; init; }
    public long? AvailableMemoryBytes { get; init; }
    public required LumenResourcePressure ThermalPressure { get; init; }
    public required LumenBatteryPolicy BatteryPolicy { get; init; }
    public required LumenHardwareAcceleration HardwareAcceleration { get; init; }
    public required DateTimeOffset ObservedAt { get; init; }

    /// <summary>What the figures were read from, e.g. <c>/proc/meminfo</c>.</summary>
    public required string EvidenceSource { get; init; }
}

/// <summary>A discrete pressure state; <see cref="Unknown"/> when the host cannot tell.</summary>
public enum LumenResourcePressure
{
    Unknown,
    Nominal,
    Elevated,
    High
}

/// <summary>The host's power source.</summary>
public enum LumenBatteryPolicy
{
    Unknown,
    Charging,
    OnBattery,
    Saver
}

/// <summary>Hardware the host can run a local model on.</summary>
public enum LumenHardwareAcceleration
{
    Unknown,
    Cpu,
    Gpu
}
