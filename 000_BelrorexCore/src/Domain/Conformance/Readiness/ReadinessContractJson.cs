using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The one set of JSON rules every readiness contract is written and read with: camel-case
/// names, enums as kebab-case names (<c>mutual-tls</c>), and no indentation, so the same value always has the same bytes.
/// </summary>
public static class ReadinessContractJson
{
    /// <summary>The shared serializer options. Read-only once built.</summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: false));
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
