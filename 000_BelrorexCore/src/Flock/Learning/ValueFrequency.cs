namespace Belrorex.Flock.Learning;

/// <summary>A sampled value (as text) and how many sampled rows held it.</summary>
public sealed record ValueFrequency(string Value, int Count);
