using System.Globalization;
using System.Reflection;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Echoes what makes a generation run repeatable in the response headers the CORS policy exposes:
/// the effective seed, the determinism rules version, the resolved clock and the engine version.
/// </summary>
internal static class GenerationRunHeaders
{
    /// <summary>Writes the headers of a run whose options <see cref="GenerationDeterminism.ResolveRun"/> resolved.</summary>
    public static void Write(HttpResponse response, GenerationOptions resolved)
    {
        response.Headers["X-Belrorex-Effective-Seed"] = resolved.Seed!.Value.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-Belrorex-Determinism-Version"] = GenerationDeterminism.Version.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-Belrorex-As-Of"] = resolved.AsOf!.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        response.Headers["X-Belrorex-Engine-Version"] =
            typeof(GenerationRunManifest).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "dev";
    }
}
