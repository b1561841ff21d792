namespace Belrorex.Core.Domain.Conformance;

/// <summary>How deep an endpoint walk goes.</summary>
/// <param name="SampleSize">How many resources are probed per capability entry.</param>
public sealed record WalkOptions(int SampleSize);
