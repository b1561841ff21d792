using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Runs the agent capability test against a configured provider and stores its record.</summary>
public interface ICapabilityProber
{
    /// <summary>
    /// Tests <paramref name="providerId"/> (a key of the configured providers) and stores the record; a
    /// provider that does not answer still gets a record (grade unavailable). Fails when the provider is
    /// not configured or the record cannot be stored.
    /// </summary>
    Task<Result<CapabilityProbeOutcome>> ProbeAsync(string providerId, CancellationToken cancellationToken = default);
}

/// <summary>The stored record of a capability test and a short account of what it found.</summary>
public sealed record CapabilityProbeOutcome(CapabilityProbeRecord Record, string? Detail);
