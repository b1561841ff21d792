namespace Belrorex.Core.Domain.Capability;

/// <summary>Narrows the capability matrix to a standard and a version; null leaves either open.</summary>
public sealed record CapabilityQuery(string? Standard, string? Version);
