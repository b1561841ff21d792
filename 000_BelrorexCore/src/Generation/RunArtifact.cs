namespace Belrorex.Core.Generation;

/// <summary>A run as shared: a bare manifest, or an envelope with its manifest.</summary>
public sealed record RunArtifact(GenerationRunManifest Manifest, RunEnvelope? Envelope);
