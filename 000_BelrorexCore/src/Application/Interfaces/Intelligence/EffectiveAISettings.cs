namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>
/// The AI settings in force, row by row, with the actions a caller may take on them. The revision
/// changes whenever any row or action changes, so a client can detect a concurrent change.
/// </summary>
public sealed record EffectiveAISettings
{
    public required string Revision { get; init; }
    public IReadOnlyList<EffectiveSettingRow> Settings { get; init; } = [];
    public IReadOnlyList<EffectiveSettingsAction> Actions { get; init; } = [];
}

/// <summary>One effective setting: its value, where it came from, who may change it and how it is shown.</summary>
public sealed record EffectiveSettingRow
{
    public required string Key { get; init; }
    public required string ValueType { get; init; }
    public object? Value { get; init; }
    public required string EffectiveScope { get; init; }
    public required EffectiveSettingProvenance Provenance { get; init; }
    public required EffectiveSettingAuthority Authority { get; init; }
    public required EffectiveSettingRedaction Redaction { get; init; }
    public required EffectiveSettingEnforcement Enforcement { get; init; }
}

/// <summary>Where a setting's value came from.</summary>
public sealed record EffectiveSettingProvenance
{
    public required string Kind { get; init; }
    public string? SourceReference { get; init; }
    public string? ActorClass { get; init; }
}

/// <summary>Who may change a setting, where the change is kept, and why it is locked when it is.</summary>
public sealed record EffectiveSettingAuthority
{
    public required bool Writable { get; init; }
    public required string Writer { get; init; }
    public required string Persistence { get; init; }
    public string? LockReason { get; init; }
}

/// <summary>How a setting's value is shown.</summary>
public sealed record EffectiveSettingRedaction
{
    public required string Class { get; init; }
    public required bool Masked { get; init; }
    public required bool RevealAllowed { get; init; }
}

/// <summary>Whether a setting is enforced, and by what.</summary>
public sealed record EffectiveSettingEnforcement
{
    public required string State { get; init; }
    public required string Owner { get; init; }
}

/// <summary>An action offered beside the settings, and why it is unavailable when it is.</summary>
public sealed record EffectiveSettingsAction
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required bool Available { get; init; }
    public string? Reason { get; init; }
}
