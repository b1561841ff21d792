using Belrorex.Core.Domain.Capability;

namespace Belrorex.Core.Application.Interfaces.Capability;

/// <summary>Tells callers which standards, message types and versions the engine handles.</summary>
public interface ICapabilitySignalingService
{
    /// <summary>The capability matrix, narrowed by <paramref name="query"/>.</summary>
    Task<CapabilityReport> DescribeCapabilitiesAsync(CapabilityQuery query, CancellationToken cancellationToken = default);
}
