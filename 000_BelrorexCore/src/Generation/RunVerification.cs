namespace Belrorex.Core.Generation;

/// <summary>The digests a shared run's output must reproduce.</summary>
public sealed record RunVerification
{
    /// <summary>The digest of the whole output (see <see cref="RunHashing"/>).</summary>
    public required string OutputHash { get; init; }

    /// <summary>Each message's digest, in order; null when the run was too long to list them.</summary>
    public IReadOnlyList<string>? MessageHashes { get; init; }
}
