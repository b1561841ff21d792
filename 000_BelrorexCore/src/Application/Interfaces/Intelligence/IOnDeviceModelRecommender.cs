using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Picks the on-device model that suits this machine's memory.</summary>
public interface IOnDeviceModelRecommender
{
    Task<OnDeviceRecommendation> RecommendForThisMachineAsync(CancellationToken cancellationToken = default);
}
