namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>The capabilities of every product, with the version of the manifest schema.</summary>
public sealed record LumenCapabilityManifest
{
    /// <summary>Version of the manifest's shape.</summary>
    public const string CurrentSchemaVersion = "1";

    public string SchemaVersion { get; init; } = CurrentSchemaVersion;
    public IReadOnlyList<LumenCapabilityDescriptor> Capabilities { get; init; } = [];
}
