/*
 * Contract that projects one metadata drift run record into a list of change markers,
 * asynchronously and with cancellation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Provenance;

public interface IDriftRunChangeProjector
{
    Task<IReadOnlyList<ChangeMarker>> ProjectAsync(
        MetadataDriftRunRecord run,
        CancellationToken ct = default);
}
