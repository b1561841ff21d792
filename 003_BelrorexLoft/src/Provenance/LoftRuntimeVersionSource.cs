using System.Reflection;

namespace Belrorex.Loft.Provenance;

/// <summary>The assembly informational version of this Loft itself. Loft's own side is
/// always knowable and deliberate, so this never becomes a presumed partner change.</summary>
public sealed class LoftRuntimeVersionSource : IChangeMarkerSource
{
    public const string SubjectId = "belrorex-loft";
    private readonly string _version;
    /// <summary>
    /// An explicit version overrides the assembly lookup.
    /// </summary>
    public LoftRuntimeVersionSource(string? version = null) => _version = version ?? ReadAssemblyVersion();

    public string Name => "loft-runtime";

    /// <summary>
    /// Every sweep emits exactly one observation for the fixed subject id, stamped with the sweep
    /// time.
    /// </summary>
    public Task<IReadOnlyList<ChangeObservation>> CollectAsync(DateTime nowUtc, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ChangeObservation>>(new[]
            { new ChangeObservation(new ChangeSubject(null, ChangeSubjectKind.LoftRuntime, SubjectId), ChangeSide.OwnSide,
                _version, ChangeDetection.Observed, nowUtc) });

    private static string? ReadAssemblyVersion()
    {
        var assembly = typeof(LoftRuntimeVersionSource).Assembly;
        // InformationalVersion carries the semver-ish build version; fall back to the assembly version.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A blank informational version falls back to the assembly version, which may itself be
        // null.
        return string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version?.ToString() : informational;
    }
}
