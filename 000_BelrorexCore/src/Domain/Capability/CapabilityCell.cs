namespace Belrorex.Core.Domain.Capability;

/// <summary>Whether messages of one type and version of a standard can be generated, and why.</summary>
public sealed record CapabilityCell(string Standard, string MessageType, string Version, CapabilityLevel Level, string Basis);

/// <summary>Whether one kind of artifact of a standard can be validated, and why.</summary>
public sealed record ValidateCapabilityCell(string Standard, string ArtifactType, CapabilityLevel Level, string Basis);
