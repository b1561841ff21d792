namespace Belrorex.Core.Domain.Conformance;

/// <summary>How often a walk saw one must-support element populated.</summary>
/// <param name="ResourceType">The resource type.</param>
/// <param name="Profile">The profile that marks the element must-support.</param>
/// <param name="Path">The element path.</param>
/// <param name="Populated">How many sampled resources carried it.</param>
/// <param name="Sampled">How many resources were sampled.</param>
public sealed record MustSupportElementEvidence(string ResourceType, string Profile, string Path, int Populated, int Sampled);
