using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Services.Configuration;
using Belrorex.Core.Application.Services.Data;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Application.Services.Recipes;
using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Generation;
using Belrorex.Core.Infrastructure.Data;
using Belrorex.Core.Recipes;
using Belrorex.Core.Services.MessageGeneration;
using Xunit;

namespace Belrorex.Tests.Hl7;

public class Hl7ToolingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "belrorex-hl7b-" + Guid.NewGuid().ToString("N"));

    private static readonly GenerationRunManifest Manifest = new()
    {
        Standard = "hl7", MessageType = "ADT^A01", Count = 3, RootSeed = 7,
        AsOf = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero), Hl7Version = "2.5.1",
    };

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Lock_session_values_are_pinned_by_generation_and_an_overlapping_lock_conflicts()
    {
        var sessions = new FileLockSessionService(_folder);
        Assert.True((await sessions.CreateSessionAsync("ward", LockScope.Patient, null, default,
            new Dictionary<string, string> { ["PID-5"] = "LOCKED^PAT" })).IsSuccess);

        var conflict = await sessions.SetValueAsync("ward", "PID.5.1", "OTHER", null);
        Assert.Equal("LOCK_CONFLICT", conflict.Error.Code);

        var engine = new GenerationEngine([new HL7MessageGenerationPlugin(new Icd10DiagnosisDataSource())], sessions);
        var generated = await engine.GenerateSyntheticDataAsync("hl7", "ADT^A01", 2,
            new GenerationOptions { Seed = 1, LockSessionName = "WARD" });
        Assert.All(generated.Value, m => Assert.Contains("|LOCKED^PAT|", m));
    }

    [Fact]
    public async Task Replayed_run_matches_its_manifest_and_envelope()
    {
        var engine = Hl7ServiceFactory.Generation();
        var original = await engine.GenerateSyntheticDataAsync("hl7", Manifest.MessageType, Manifest.Count,
            new GenerationOptions { Seed = Manifest.RootSeed, AsOf = Manifest.AsOf, Hl7Version = "2.5.1" });
        var hashes = RunHashing.Compute(original.Value, includeMessageHashes: true);
        var envelope = new RunEnvelope
        {
            RunId = RunIdentity.Compute(Manifest, hashes.OutputHash),
            Manifest = Manifest,
            Verification = new RunVerification { OutputHash = hashes.OutputHash, MessageHashes = hashes.MessageHashes },
        };

        var read = RunArtifactReader.ReadLink(RunLinkCodec.EncodeShareUrl(envelope).Value);
        var replay = await new ManifestReplayService(engine).ReplayAsync(read.Value.Manifest);

        Assert.False(replay.Value.DeterminismVersionMismatch);
        Assert.Equal(read.Value.Envelope!.Verification.OutputHash, RunHashing.Compute(replay.Value.Messages, false).OutputHash);
        var other = await new ManifestReplayService(engine).ReplayAsync(Manifest with { RootSeed = 8 });
        Assert.Equal(0, RunHashing.FirstDivergingIndex(hashes.MessageHashes!, RunHashing.Compute(other.Value.Messages, true).MessageHashes!));
    }

    [Fact]
    public void Tampered_recipe_is_refused_at_install()
    {
        var phi = new PhiDetector();
        var recipes = new RecipeService(new ShareProfileValidator(phi), phi);
        var built = recipes.BuildGenerationConfigRecipe(Manifest, new RunMeta { Title = "admissions", CreatedAt = DateTime.UtcNow }, null);
        Assert.True(built.IsShareable);

        var received = RecipeArtifactReader.ReadLink(RecipeLinkCodec.Encode(built.Envelope).Value).Value;
        Assert.True(recipes.ValidateForInstall(received).IsValid);

        var payload = JsonNode.Parse(received.Payload.GetRawText())!;
        payload["count"] = 999;
        var tampered = received with { Payload = JsonSerializer.SerializeToElement(payload) };
        var verdict = recipes.ValidateForInstall(tampered);
        Assert.False(verdict.IsValid);
        Assert.Contains(verdict.Violations, v => v.RuleId == "RCP-ID");
        Assert.NotEqual(tampered.RecipeId, RecipeIdentity.Compute(tampered));

        var leaky = recipes.BuildGenerationConfigRecipe(Manifest, new RunMeta { Title = "patient 123-45-6789" }, null);
        Assert.Contains(leaky.Violations, v => v.RuleId == "SHARE-PHI");
    }

    [Fact]
    public async Task Data_packages_refuse_unknown_names_and_unaccepted_licences()
    {
        var packages = new DataPackageManager(_folder);
        Assert.Equal("DATA_PACKAGE_UNKNOWN", (await packages.InstallPackageAsync("no-such-package", true)).Error.Code);
        Assert.Equal("LICENSE_NOT_ACCEPTED", (await packages.InstallPackageAsync("hl7-v2-tables", false)).Error.Code);

        var installed = await packages.InstallPackageAsync("icd10-cm", false);
        Assert.True(installed.Value.RecordCount > 0);
        Assert.Equal(["icd10-cm"], (await packages.ListPackagesAsync()).Where(p => p.IsInstalled).Select(p => p.Name));
        Assert.True((await packages.RemovePackageAsync("icd10-cm")).IsSuccess);
        Assert.Equal("DATA_PACKAGE_NOT_INSTALLED", (await packages.RemovePackageAsync("icd10-cm")).Error.Code);
    }
}
