using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Conformance.Project;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// The packs shipped in <c>conform-packs.json</c>. A suite version can be committed when it is in
/// effect at the moment of selection, its IG is installed and the IG holds every profile it requires.
/// </summary>
public sealed class ConformPackSelector : IConformPackSelector
{
    private const string PacksFile = "conform-packs.json";

    private readonly IFhirIGService _igs;
    private readonly Lazy<IReadOnlyList<ConformPackOption>> _packs;

    /// <summary>Creates the selector over the shipped packs.</summary>
    public ConformPackSelector(IFhirIGService igs)
    {
        _igs = igs;
        _packs = new Lazy<IReadOnlyList<ConformPackOption>>(Load);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ConformPackOption>> ListAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_packs.Value);

    /// <inheritdoc />
    public Task<Result<ConformPackSelection>> SelectAsync(
        string suiteId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var reference = (suiteId ?? string.Empty).Trim();
        var at = reference.IndexOf('@');
        var suite = at < 0 ? reference : reference[..at];
        var version = at < 0 ? null : reference[(at + 1)..];

        var versions = _packs.Value.Where(p => p.SuiteId == suite).ToList();
        if (versions.Count == 0 || (version is not null && versions.All(p => p.Version != version)))
        {
            return Task.FromResult(Fail("CONFORM_PACK_UNKNOWN", $"No pack '{reference}' is shipped."));
        }

        // Without a version, the newest version in effect is taken.
        var pack = version is not null
            ? versions.First(p => p.Version == version)
            : versions.Where(p => InEffect(p, now)).OrderByDescending(p => p.EffectiveFrom).FirstOrDefault();
        if (pack is null || !InEffect(pack, now))
        {
            return Task.FromResult(Fail("CONFORM_PACK_NOT_ACCEPTED",
                $"No version of pack '{reference}' is in effect at {now:u}."));
        }

        var ig = _igs.GetIG(pack.Ig);
        if (ig is null)
        {
            return Task.FromResult(Fail("CONFORM_PACK_NOT_ACCEPTED",
                $"Pack '{pack.SuiteId}@{pack.Version}' runs against the IG '{pack.Ig}', which is not installed."));
        }

        var unknown = pack.RequiredProfiles.Where(p => ig.FindProfile(p) is null).ToList();
        if (unknown.Count > 0)
        {
            return Task.FromResult(Fail("CONFORM_PACK_NOT_ACCEPTED",
                $"Pack '{pack.SuiteId}@{pack.Version}' requires profiles the IG '{pack.Ig}' does not hold: {string.Join(", ", unknown)}."));
        }

        return Task.FromResult(Result<ConformPackSelection>.Success(new ConformPackSelection
        {
            SuiteId = pack.SuiteId,
            Version = pack.Version,
            ReadinessPackRef = $"{pack.SuiteId}@{pack.Version}",
            Ig = pack.Ig,
            RequiredProfiles = pack.RequiredProfiles,
            SelectedAtUtc = now,
        }));
    }

    private static bool InEffect(ConformPackOption pack, DateTimeOffset now) =>
        pack.EffectiveFrom <= now && (pack.EffectiveUntil is null || now < pack.EffectiveUntil);

    private static Result<ConformPackSelection> Fail(string code, string message) =>
        Result<ConformPackSelection>.Failure(Error.Create(code, message));

    private static IReadOnlyList<ConformPackOption> Load()
    {
        using var stream = ReferenceDataJson.Open(PacksFile);
        return JsonSerializer.Deserialize<List<ConformPackOption>>(stream, ConformJson.Options) ?? [];
    }
}
