using Belrorex.Core;

namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// The FLOOR collector's seam — a collector is read-only, holds no persistent
/// credential, and reads only what is declared.
/// </summary>
public interface IEngineFloorCollector
{
    /// <summary>Engine family this collector reads ("mirth"), matched against
    /// <c>LoftInterfaceBinding.EngineKind</c>.</summary>
    string EngineKind { get; }

    /// <summary>
    /// Read-only and declared paths only; failure comes back as a Result.
    /// </summary>
    Task<Result<EngineFloorSnapshot>> CollectAsync(string interfaceId, CancellationToken ct = default);
}
