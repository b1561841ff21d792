using System.Globalization;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.ModelManagement;

/// <summary>Recommends the largest catalog model whose memory need fits this machine's memory.</summary>
public sealed class OnDeviceModelRecommender : IOnDeviceModelRecommender
{
    private readonly Func<long> _totalMemoryBytes;

    public OnDeviceModelRecommender() : this(() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes) { }

    /// <param name="totalMemoryBytes">Reads the machine's memory.</param>
    public OnDeviceModelRecommender(Func<long> totalMemoryBytes) => _totalMemoryBytes = totalMemoryBytes;

    /// <inheritdoc />
    public Task<OnDeviceRecommendation> RecommendForThisMachineAsync(CancellationToken cancellationToken = default)
    {
        var memoryGb = Math.Round(_totalMemoryBytes() / (1024.0 * 1024 * 1024), 1);
        var model = OnDeviceModelCatalog.Models.LastOrDefault(candidate => candidate.MinimumRamGb <= memoryGb);
        return Task.FromResult(model is null
            ? new OnDeviceRecommendation
            {
                TotalMemoryGb = memoryGb,
                Reason = string.Create(CultureInfo.InvariantCulture,
                    $"This machine has {memoryGb} GB of memory; the smallest on-device model needs {OnDeviceModelCatalog.Models[0].MinimumRamGb} GB."),
            }
            : new OnDeviceRecommendation
            {
                ModelId = model.Id,
                TotalMemoryGb = memoryGb,
                Reason = string.Create(CultureInfo.InvariantCulture,
                    $"{model.DisplayName} is the largest model that fits {memoryGb} GB of memory (needs {model.MinimumRamGb} GB)."),
            });
    }
}
