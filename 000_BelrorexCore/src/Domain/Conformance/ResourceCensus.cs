namespace Belrorex.Core.Domain.Conformance;

/// <summary>One census row: what a walk drove for one capability entry.</summary>
/// <param name="ResourceType">The entry's resource type.</param>
/// <param name="Profile">The entry's declared profile.</param>
/// <param name="Sampled">How many resources were probed.</param>
/// <param name="Passed">How many of them passed.</param>
/// <param name="Failed">How many of them failed.</param>
public sealed record ResourceCensus(string ResourceType, string Profile, int Sampled, int Passed, int Failed);
