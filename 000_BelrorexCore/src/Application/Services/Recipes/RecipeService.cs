using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Application.Interfaces.Recipes;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Flock;
using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Domain.Transformation.Entities;
using Belrorex.Core.Generation;
using Belrorex.Core.Recipes;

namespace Belrorex.Core.Application.Services.Recipes;

/// <summary>
/// Builds recipes under the share profile: credentials are stripped from endpoint URLs and
/// connection-string schema references, the author's text is scanned for PHI, regex patterns are
/// checked, generation manifests go through <see cref="IShareProfileValidator"/>, and the envelope
/// is sealed with its id. The install gate applies the same rules and refuses an envelope whose
/// id does not match its contents.
/// </summary>
public sealed class RecipeService : IRecipeService
{
    private const string RedactionProfile = "share";

    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    private static readonly string[] SecretQueryKeys = ["token", "access_token", "apikey", "api_key", "key", "secret", "password", "client_secret"];

    private readonly IShareProfileValidator _share;
    private readonly IPhiDetector _phi;

    public RecipeService(IShareProfileValidator share, IPhiDetector phi)
    {
        _share = share;
        _phi = phi;
    }

    public RecipeBuildResult BuildGenerationConfigRecipe(GenerationRunManifest manifest, RunMeta meta, string? forkedFrom)
    {
        var violations = _share.Validate(manifest, meta).Violations.Select(v => new RecipeViolation(v.RuleId, v.Message)).ToList();
        var warnings = new List<string>();
        if (manifest.DeterminismVersion != GenerationDeterminism.Version)
        {
            warnings.Add($"the manifest was made under generation rules v{manifest.DeterminismVersion}; this engine runs v{GenerationDeterminism.Version}, so a replay may differ");
        }

        return Build(RecipeKinds.GenerationConfig, JsonSerializer.SerializeToElement(manifest, PayloadJson), meta, forkedFrom,
            violations, [], warnings, scanMeta: false);
    }

    public RecipeBuildResult BuildConformEndpointRecipe(ConformEndpointSet endpointSet, RunMeta meta, string? forkedFrom)
    {
        var stripped = new List<string>();
        var entries = (endpointSet.Endpoints ?? []).Select((e, i) => e with { Endpoint = StripUrlSecrets(e.Endpoint, $"endpoints[{i}].endpoint", stripped) }).ToList();
        var set = endpointSet with { Endpoints = entries };
        return Build(RecipeKinds.ConformEndpoint, JsonSerializer.SerializeToElement(set, PayloadJson), meta, forkedFrom,
            ConformViolations(set), stripped, [], scanMeta: true);
    }

    public RecipeBuildResult BuildFlockPopulationConfigRecipe(FlockPopulationConfig config, RunMeta meta, string? forkedFrom)
    {
        var stripped = new List<string>();
        var payload = JsonSerializer.SerializeToNode(config, PayloadJson)!.AsObject();
        if (LooksLikeConnectionString(config.SchemaRef))
        {
            payload["schemaRef"] = string.Empty;
            stripped.Add("schemaRef");
        }

        return Build(RecipeKinds.FlockPopulationConfig, JsonSerializer.SerializeToElement(payload, PayloadJson), meta, forkedFrom,
            FlockViolations(config), stripped, [], scanMeta: true);
    }

    public RecipeInstallValidation ValidateForInstall(RecipeEnvelope envelope)
    {
        var violations = new List<RecipeViolation>();
        if (envelope.FormatVersion != RecipeEnvelope.CurrentFormatVersion)
            violations.Add(new RecipeViolation("RCP-FORMAT", $"envelope format {envelope.FormatVersion} is not the format {RecipeEnvelope.CurrentFormatVersion} this engine installs"));

        var computed = RecipeIdentity.Compute(envelope);
        if (!string.Equals(computed, envelope.RecipeId, StringComparison.OrdinalIgnoreCase))
            violations.Add(new RecipeViolation("RCP-ID", $"the recipe id {envelope.RecipeId} does not match its contents ({computed}); it was changed after it was built"));

        violations.AddRange(MetaViolations(envelope.Meta));
        violations.AddRange(RegexProblems(envelope.Payload).Select(p => new RecipeViolation("RCP-REGEX", p)));

        var validation = new RecipeInstallValidation();
        try
        {
            switch (envelope.Kind)
            {
                case RecipeKinds.GenerationConfig:
                    var manifest = GenerationRunManifest.FromJson(envelope.Payload.GetRawText());
                    violations.AddRange(_share.Validate(manifest, null).Violations.Select(v => new RecipeViolation(v.RuleId, v.Message)));
                    validation = validation with { GenerationConfig = manifest };
                    break;
                case RecipeKinds.VendorProfile:
                    validation = validation with { VendorProfile = Read<VendorConfiguration>(envelope) };
                    break;
                case RecipeKinds.ConformEndpoint:
                    var set = Read<ConformEndpointSet>(envelope);
                    violations.AddRange(ConformViolations(set));
                    validation = validation with { ConformEndpointSet = set };
                    break;
                case RecipeKinds.FlockPopulationConfig:
                    var config = Read<FlockPopulationConfig>(envelope);
                    violations.AddRange(FlockViolations(config));
                    validation = validation with { FlockPopulationConfig = config };
                    break;
                case RecipeKinds.Workflow:
                    var workflow = Read<WorkflowScenario>(envelope);
                    if (workflow.Steps.Count == 0)
                        violations.Add(new RecipeViolation("RCP-WORKFLOW", $"workflow '{workflow.Name}' has no steps"));
                    validation = validation with { Workflow = workflow };
                    break;
                case RecipeKinds.EngagementPack:
                    validation = validation with { EngagementPack = Read<EngagementPack>(envelope) };
                    break;
                default:
                    violations.Add(new RecipeViolation("RCP-KIND", $"'{envelope.Kind}' is not a kind of recipe this engine installs"));
                    break;
            }
        }
        catch (JsonException ex)
        {
            violations.Add(new RecipeViolation("RCP-PAYLOAD", $"the {envelope.Kind} payload cannot be read: {ex.Message}"));
        }

        return validation with { Violations = violations };
    }

    private RecipeBuildResult Build(
        string kind, JsonElement payload, RunMeta meta, string? forkedFrom,
        List<RecipeViolation> violations, List<string> stripped, List<string> warnings, bool scanMeta)
    {
        if (scanMeta) violations.AddRange(MetaViolations(meta));

        var regexWarnings = RegexProblems(payload).ToList();

        var envelope = RecipeIdentity.Seal(new RecipeEnvelope
        {
            Kind = kind,
            RecipeId = string.Empty,
            PayloadSchema = RecipeKinds.SchemaOf(kind),
            Meta = meta,
            Redaction = new RecipeRedaction { Profile = RedactionProfile, StrippedFields = stripped, RegexWarnings = regexWarnings.Count },
            Provenance = forkedFrom is null ? null : new RecipeProvenance { ForkedFrom = new RecipeReference { RecipeId = forkedFrom } },
            Payload = payload,
        });

        return new RecipeBuildResult
        {
            Envelope = envelope,
            Violations = violations,
            StrippedFields = stripped,
            RegexWarnings = regexWarnings,
            Warnings = warnings,
        };
    }

    /// <summary>Each unsafe regex pattern in the payload, as <c>path: problem</c>.</summary>
    private static IEnumerable<string> RegexProblems(JsonElement payload) =>
        RecipeGuards.CollectRegexPatterns(payload)
            .Select(r => (Path: r.Item1, Problem: RecipeGuards.Problem(r.Item2)))
            .Where(r => r.Problem is not null)
            .Select(r => $"{r.Path}: {r.Problem}");

    private IEnumerable<RecipeViolation> MetaViolations(RunMeta meta)
    {
        foreach (var (name, text) in new[] { ("title", meta.Title), ("description", meta.Description) })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var scan = _phi.ValidatePhiRemovalAsync(text).GetAwaiter().GetResult();
            if (scan.IsSuccess && !scan.Value.PassedValidation)
            {
                yield return new RecipeViolation("RCP-PHI",
                    $"the {name} looks like it holds PHI ({string.Join(", ", scan.Value.RemainingPhiItems.Select(i => i.Type).Distinct())})");
            }
        }
    }

    private static List<RecipeViolation> ConformViolations(ConformEndpointSet set)
    {
        var violations = new List<RecipeViolation>();
        if (set.Endpoints is not { Count: > 0 })
            violations.Add(new RecipeViolation("RCP-CONFORM", "the endpoint set has no endpoints"));

        foreach (var entry in set.Endpoints ?? [])
        {
            if (!Uri.TryCreate(entry.Endpoint, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                violations.Add(new RecipeViolation("RCP-CONFORM", $"endpoint '{entry.Name}' is not an http(s) URL: '{entry.Endpoint}'"));
        }

        return violations;
    }

    private static List<RecipeViolation> FlockViolations(FlockPopulationConfig config)
    {
        var violations = new List<RecipeViolation>();
        if (string.IsNullOrWhiteSpace(config.Name))
            violations.Add(new RecipeViolation("RCP-FLOCK", "the population config has no name"));
        if (config.Count < 1)
            violations.Add(new RecipeViolation("RCP-FLOCK", $"the population count must be at least 1; got {config.Count}"));
        return violations;
    }

    private static T Read<T>(RecipeEnvelope envelope) =>
        envelope.Payload.Deserialize<T>(PayloadJson) ?? throw new JsonException("the payload is null");

    /// <summary>The URL without user info or secret query values; each removal noted under <paramref name="path"/>.</summary>
    private static string StripUrlSecrets(string url, string path, List<string> stripped)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        var strippedBefore = stripped.Count;
        var builder = new UriBuilder(uri);
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            builder.UserName = string.Empty;
            builder.Password = string.Empty;
            stripped.Add(path + ".userinfo");
        }

        if (uri.Query.Length > 1)
        {
            var kept = new List<string>();
            foreach (var pair in uri.Query[1..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var key = Uri.UnescapeDataString(pair.Split('=', 2)[0]);
                if (SecretQueryKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    stripped.Add($"{path}.query.{key}");
                else
                    kept.Add(pair);
            }

            builder.Query = string.Join('&', kept);
        }

        return stripped.Count > strippedBefore ? builder.Uri.ToString() : url;
    }

    private static bool LooksLikeConnectionString(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && (value.Contains("password=", StringComparison.OrdinalIgnoreCase)
            || value.Contains("pwd=", StringComparison.OrdinalIgnoreCase)
            || (value.Contains('=') && value.Contains(';'))
            || (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.UserInfo)));
}
