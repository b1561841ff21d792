using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One serialization path for drift findings, so the same finding has the same bytes wherever it was persisted.
/// </summary>
public static class MetadataDriftJson
{
    /// <summary>
    /// All drift persistence uses the readiness contract options, so naming and enum handling match
    /// the other readiness JSON.
    /// </summary>
    public static string Serialize<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value, ReadinessContractJson.Options);

    public static T Deserialize<T>(string json)
    {
        var value = System.Text.Json.JsonSerializer.Deserialize<T>(json, ReadinessContractJson.Options);
        // A literal "null" document deserializes to null, and this is thrown as an argument error
        // rather than returned.
        if (value is null)
        {
            throw new ArgumentException($"JSON did not deserialize to {typeof(T).Name}.", nameof(json));
        }

        return value;
    }
}
