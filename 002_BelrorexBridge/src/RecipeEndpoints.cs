/*
 * Serves HTTP routes that export, inspect, verify and install shareable recipes. Export turns one
 * conform endpoint set, flock population config or generation manifest into a governed envelope
 * and a link through IRecipeService and RecipeLinkCodec. Show, install and verify first resolve
 * the same artifact string, either a link or a raw envelope, into a RecipeEnvelope through
 * ResolveArtifact. Show and install share the ValidateForInstall gate, so a show report's
 * WouldInstall matches what install would accept for the same artifact. Install writes the
 * validated payload into the shared store directory its kind selects, then records provenance
 * beside it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Recipes;
using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Flock;
using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Generation;
using Belrorex.Core.Recipes;
using Belrorex.Bridge.Contracts;

/// <summary>
/// Shareable-recipe endpoints. Export emits the governed recipe envelope and its link
/// (<see cref="IRecipeService"/>); show/verify read a link or a raw envelope shard;
/// install runs the shared <see cref="IRecipeService.ValidateForInstall"/> gate,
/// then writes the payload into the matching shared store.
/// </summary>
public static class RecipeEndpoints
{
    /// <summary>
    /// VendorConfiguration documents are read camelCase; writes drop null optionals
    /// (e.g. unset <c>coverage</c>) so the file round-trips the CLI's strict
    /// <c>JsonSerializer.Deserialize&lt;VendorConfiguration&gt;</c>.
    /// </summary>
    private static readonly JsonSerializerOptions VendorProfileLenientRead = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Writer paired with the lenient reader above: indented output, and null properties left out
    /// rather than written as JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions VendorProfileWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Installed workflow scenarios — camelCase, indented.</summary>
    private static readonly JsonSerializerOptions WorkflowWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>Read of a conform endpoint-set payload.</summary>
    private static readonly JsonSerializerOptions ConformEndpointRead = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Installed shared conform endpoint-set documents — camelCase, indented.</summary>
    private static readonly JsonSerializerOptions ConformEndpointWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>Read of a flock population-config payload.</summary>
    private static readonly JsonSerializerOptions FlockConfigRead = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Installed shared flock population-config documents — camelCase, nulls omitted.</summary>
    private static readonly JsonSerializerOptions FlockConfigWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Installed engagement-packs — camelCase, nulls omitted.</summary>
    private static readonly JsonSerializerOptions EngagementPackWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Install-name guard: no path separators; traversal is rejected separately.</summary>
    private static readonly Regex InstallNamePattern = new("^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.Compiled);

    /// <summary>
    /// Registers four POST routes (export, show, install, verify) on the given group and returns
    /// that same group, so calls can be chained.
    /// </summary>
    public static RouteGroupBuilder MapRecipeEndpoints(this RouteGroupBuilder group)
    {
        // Export takes exactly one source config per call and returns 400 with a
        // RecipeErrorResponse on every failure path before any envelope is produced.
        group.MapPost("/recipe/export", (RecipeExportRequest request, [FromServices] IRecipeService recipeService) =>
        {
            // Blank or whitespace title and description become null, and CreatedAt is stamped in
            // UTC at request time, so the same config exported twice carries two different
            // timestamps.
            var meta = new RunMeta
            {
                Title = NullIfBlank(request.Title),
                Description = NullIfBlank(request.Description),
                CreatedAt = DateTime.UtcNow,
            };

            // Assigned in each of the three accepted branches; every other path returns before the
            // shareability check reads it.
            RecipeBuildResult built;

            // Precedence is conformEndpointSet, then flockPopulationConfig, then manifest; only
            // the first one that is a JSON object is used. A field sent as null, an array or a
            // string counts as absent, so the check moves on to the next source.
            if (request.ConformEndpointSet.HasValue
                && request.ConformEndpointSet.Value.ValueKind == JsonValueKind.Object)
            {
                ConformEndpointSet? config;
                try
                {
                    // The element is turned back into raw text and deserialized with camelCase
                    // naming, so payload keys must be camelCase to bind.
                    config = JsonSerializer.Deserialize<ConformEndpointSet>(
                        request.ConformEndpointSet.Value.GetRawText(), ConformEndpointRead);
                }
                catch (Exception ex)
                {
                    // The serializer's own message is appended to the error, so the caller sees
                    // which property or token failed to parse.
                    return Results.BadRequest(new RecipeErrorResponse
                        { Error = "malformed conformEndpointSet: " + ex.Message });
                }

                // A null result is refused with 400 rather than handed to the builder.
                if (config is null)
                {
                    return Results.BadRequest(new RecipeErrorResponse
                        { Error = "conformEndpointSet deserialized to null" });
                }

                // forkedFrom is null because an export starts from a local config and names no
                // parent recipe.
                built = recipeService.BuildConformEndpointRecipe(config, meta, forkedFrom: null);
            }
            else if (request.FlockPopulationConfig.HasValue
                     && request.FlockPopulationConfig.Value.ValueKind == JsonValueKind.Object)
            {
                FlockPopulationConfig? config;
                try
                {
                    // Same raw-text round trip as the conform branch, using the flock reader
                    // options.
                    config = JsonSerializer.Deserialize<FlockPopulationConfig>(
                        request.FlockPopulationConfig.Value.GetRawText(), FlockConfigRead);
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new RecipeErrorResponse
                        { Error = "malformed flockPopulationConfig: " + ex.Message });
                }

                if (config is null)
                {
                    return Results.BadRequest(new RecipeErrorResponse
                        { Error = "flockPopulationConfig deserialized to null" });
                }

                // Builds the flock recipe; like the other branches it records no fork parent.
                built = recipeService.BuildFlockPopulationConfigRecipe(config, meta, forkedFrom: null);
            }
            else if (request.Manifest.HasValue
                     && request.Manifest.Value.ValueKind == JsonValueKind.Object)
            {
                GenerationRunManifest manifest;
                try
                {
                    // The manifest is parsed by GenerationRunManifest.FromJson, not by the shared
                    // serializer options, and any exception it throws becomes a 400.
                    manifest = GenerationRunManifest.FromJson(request.Manifest.Value.GetRawText());
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new RecipeErrorResponse
                        { Error = "malformed manifest: " + ex.Message });
                }

                built = recipeService.BuildGenerationConfigRecipe(manifest, meta, forkedFrom: null);
            }
            else
            {
                // Reached when none of the three fields is a JSON object, for example a body that
                // has only a title.
                return Results.BadRequest(new RecipeErrorResponse
                    { Error = "manifest, conformEndpointSet, or flockPopulationConfig is required" });
            }

            // A built recipe can still be refused. Its violation messages are joined with "; ", so
            // messages "A" and "B" give "not shareable: A; B".
            if (!built.IsShareable)
            {
                var details = string.Join("; ", built.Violations.Select(v => v.Message));
                return Results.BadRequest(new RecipeErrorResponse { Error = "not shareable: " + details });
            }

            var envelope = built.Envelope;
            // Link encoding can fail even for a shareable envelope; its error message is returned
            // as a 400.
            var encoded = RecipeLinkCodec.Encode(envelope);
            if (encoded.IsFailure)
            {
                return Results.BadRequest(new RecipeErrorResponse { Error = encoded.Error!.Message });
            }

            // The envelope's own JSON is parsed into a JsonElement so the response embeds exactly
            // what ToJson emits, not a reserialized copy of the envelope type.
            var envelopeElement = JsonSerializer.Deserialize<JsonElement>(envelope.ToJson());

            // Stripped fields and regex and general warnings from the build are returned next to
            // the envelope, so the caller can see what redaction removed or flagged.
            return Results.Ok(new RecipeExportResponse
            {
                Envelope = envelopeElement,
                Link = encoded.Value!,
                RecipeId = envelope.RecipeId,
                StrippedFields = built.StrippedFields,
                RegexWarnings = built.RegexWarnings,
                Warnings = built.Warnings,
            });
        }).Produces<RecipeExportResponse>();

        // Show is read-only: it resolves the artifact, runs the install gate without acting on it,
        // and describes the envelope.
        group.MapPost("/recipe/show", (RecipeArtifactRequest request, [FromServices] IRecipeService recipeService) =>
        {
            var resolved = ResolveArtifact(request.Artifact);
            if (resolved.IsFailure)
            {
                return Results.BadRequest(new RecipeErrorResponse { Error = resolved.Error!.Message });
            }

            var envelope = resolved.Value!;
            // The same gate install uses; here a failed result is reported through WouldInstall
            // and Violations instead of refusing the request.
            var validation = recipeService.ValidateForInstall(envelope);

            // Each (path, pattern) tuple found by RecipeGuards.CollectRegexPatterns in the payload
            // becomes a view, so a reader can inspect patterns before installing.
            var regexes = RecipeGuards.CollectRegexPatterns(envelope.Payload)
                .Select(r => new RecipeRegexView { Path = r.Item1, Pattern = r.Item2 })
                .ToList();

            // A kind-specific summary is filled only when Kind equals one of three literal
            // strings; for any other kind all three summary fields stay null.
            var response = new RecipeShowResponse
            {
                Kind = envelope.Kind,
                RecipeId = envelope.RecipeId,
                FormatVersion = envelope.FormatVersion,
                PayloadSchema = envelope.PayloadSchema,
                Meta = new RecipeMetaView
                {
                    Title = envelope.Meta.Title,
                    Description = envelope.Meta.Description,
                    CreatedAt = envelope.Meta.CreatedAt,
                    CreatedBy = envelope.Meta.CreatedBy,
                },
                Redaction = envelope.Redaction is null
                    ? null
                    : new RecipeRedactionView
                    {
                        Profile = envelope.Redaction.Profile,
                        StrippedFields = envelope.Redaction.StrippedFields,
                        RegexWarnings = envelope.Redaction.RegexWarnings,
                    },
                Regexes = regexes,
                ForkedFrom = envelope.Provenance?.ForkedFrom.RecipeId,
                VendorProfile = envelope.Kind == "vendor-profile" ? SummarizeVendorProfile(envelope) : null,
                GenerationConfig = envelope.Kind == "generation-config" ? SummarizeGenerationConfig(envelope) : null,
                ConformEndpointSet = envelope.Kind == "conform-endpoint" ? SummarizeConformEndpointSet(envelope) : null,
                WouldInstall = validation.IsValid,
                Violations = validation.Violations.Select(ToViolationResponse).ToList(),
            };

            // Show returns 200 even when the envelope would not install; only an unresolvable
            // artifact gives 400.
            return Results.Ok(response);
        }).Produces<RecipeShowResponse>();

        // Install resolves, validates, checks the name, then writes to the first store whose typed
        // payload the validation result carries.
        group.MapPost("/recipe/install", async (RecipeInstallRequest request, [FromServices] IRecipeService recipeService, [FromServices] IRecipeStore recipeStore) =>
        {
            var resolved = ResolveArtifact(request.Artifact);
            if (resolved.IsFailure)
            {
                return Results.BadRequest(new RecipeErrorResponse { Error = resolved.Error!.Message });
            }

            var envelope = resolved.Value!;
            var validation = recipeService.ValidateForInstall(envelope);
            // Refusal lists every violation as "[ruleId] message", joined with "; ".
            if (!validation.IsValid)
            {
                var details = string.Join("; ", validation.Violations.Select(v => "[" + v.RuleId + "] " + v.Message));
                return Results.BadRequest(new RecipeErrorResponse { Error = "install refused: " + details });
            }

            // With no usable name in the request, the envelope's RecipeId becomes the install
            // name, so that id must also pass the name rule below.
            var name = NullIfBlank(request.Name) ?? envelope.RecipeId;
            // The pattern needs a letter or digit first, then only letters, digits, '.', '_' or
            // '-', so "a/b" and "../x" fail it; "a..b" passes the pattern but is rejected by the
            // ".." check.
            if (!InstallNamePattern.IsMatch(name) || name.Contains(".."))
            {
                return Results.BadRequest(new RecipeErrorResponse
                {
                    Error = "invalid install name '" + name + "': use letters, digits, '.', '_', '-' (no path separators).",
                });
            }

            // Parent recipe id from provenance, recorded with whichever file is written below.
            var forkedFrom = envelope.Provenance?.ForkedFrom.RecipeId;

            // Checks run in a fixed order (vendor profile, workflow, conform set, flock config,
            // engagement pack, then generation config) and the first non-null payload decides the
            // store.
            if (validation.VendorProfile is not null)
            {
                // The store maps the name to a path; an existing file yields 409 unless Force is
                // set, in which case it is overwritten.
                var targetPath = recipeStore.GetSharedProfilePath(name);
                if (File.Exists(targetPath) && !request.Force)
                {
                    return Results.Conflict(new RecipeErrorResponse
                    {
                        Error = "'" + Path.GetFileName(targetPath)
                                + "' already exists in the shared config store; re-run with force to overwrite.",
                    });
                }

                // Serialized with null optionals omitted, matching the write options documented
                // above.
                var json = JsonSerializer.Serialize(validation.VendorProfile, VendorProfileWrite);
                await File.WriteAllTextAsync(targetPath, json);
                // Provenance is recorded only after the write completes, so a failed write leaves
                // no provenance record.
                recipeStore.RecordProvenance(targetPath, envelope.RecipeId, forkedFrom);

                // The reported name comes from the resolved file, so a path ending "acme.json"
                // reports "acme", which is the name the activation hint uses.
                var installedName = Path.GetFileNameWithoutExtension(targetPath);
                return Results.Ok(new RecipeInstallResponse
                {
                    InstalledPath = targetPath,
                    Name = installedName,
                    Kind = envelope.Kind,
                    ActivationHint = "belrorex config use --name " + installedName,
                });
            }

            // Workflows report the requested name, while the hint runs the workflow by the Name
            // inside its payload, which may differ from the install name.
            if (validation.Workflow is not null)
            {
                var targetPath = recipeStore.GetSharedWorkflowPath(name);
                if (File.Exists(targetPath) && !request.Force)
                {
                    return Results.Conflict(new RecipeErrorResponse
                    {
                        Error = "'" + Path.GetFileName(targetPath)
                                + "' already exists in the shared workflow store; re-run with force to overwrite.",
                    });
                }

                // Workflow documents are written camelCase and indented, with nulls kept.
                var json = JsonSerializer.Serialize(validation.Workflow, WorkflowWrite);
                await File.WriteAllTextAsync(targetPath, json);
                recipeStore.RecordProvenance(targetPath, envelope.RecipeId, forkedFrom);

                return Results.Ok(new RecipeInstallResponse
                {
                    InstalledPath = targetPath,
                    Name = name,
                    Kind = envelope.Kind,
                    ActivationHint = "belrorex workflow run --name \"" + validation.Workflow.Name + "\"",
                });
            }

            // Conform endpoint sets go to the shared conform store under the same overwrite rule.
            if (validation.ConformEndpointSet is not null)
            {
                var targetPath = recipeStore.GetSharedConformPath(name);
                if (File.Exists(targetPath) && !request.Force)
                {
                    return Results.Conflict(new RecipeErrorResponse
                    {
                        Error = "'" + Path.GetFileName(targetPath)
                                + "' already exists in the shared conform store; re-run with force to overwrite.",
                    });
                }

                // Writes the validated set rather than the raw payload, then records provenance
                // after the write.
                var json = JsonSerializer.Serialize(validation.ConformEndpointSet, ConformEndpointWrite);
                await File.WriteAllTextAsync(targetPath, json);
                recipeStore.RecordProvenance(targetPath, envelope.RecipeId, forkedFrom);

                var installedName = Path.GetFileNameWithoutExtension(targetPath);
                return Results.Ok(new RecipeInstallResponse
                {
                    InstalledPath = targetPath,
                    Name = installedName,
                    Kind = envelope.Kind,
                    ActivationHint = "belrorex conform --endpoint-set \"" + installedName + "\"",
                });
            }

            // Flock population configs follow the same exists, Force, write and provenance
            // sequence.
            if (validation.FlockPopulationConfig is not null)
            {
                var targetPath = recipeStore.GetSharedFlockPath(name);
                if (File.Exists(targetPath) && !request.Force)
                {
                    return Results.Conflict(new RecipeErrorResponse
                    {
                        Error = "'" + Path.GetFileName(targetPath)
                                + "' already exists in the shared flock store; re-run with force to overwrite.",
                    });
                }

                var json = JsonSerializer.Serialize(validation.FlockPopulationConfig, FlockConfigWrite);
                await File.WriteAllTextAsync(targetPath, json);
                recipeStore.RecordProvenance(targetPath, envelope.RecipeId, forkedFrom);

                var installedName = Path.GetFileNameWithoutExtension(targetPath);
                return Results.Ok(new RecipeInstallResponse
                {
                    InstalledPath = targetPath,
                    Name = installedName,
                    Kind = envelope.Kind,
                    ActivationHint = "belrorex flock generate --from-config \"" + installedName + "\"",
                });
            }

            // Engagement packs follow the same sequence; their hint points at the installed path
            // for a later install step that fills in references.
            if (validation.EngagementPack is not null)
            {
                var targetPath = recipeStore.GetSharedEngagementPath(name);
                if (File.Exists(targetPath) && !request.Force)
                {
                    return Results.Conflict(new RecipeErrorResponse
                    {
                        Error = "'" + Path.GetFileName(targetPath)
                                + "' already exists in the shared engagement store; re-run with force to overwrite.",
                    });
                }

                var json = JsonSerializer.Serialize(validation.EngagementPack, EngagementPackWrite);
                await File.WriteAllTextAsync(targetPath, json);
                recipeStore.RecordProvenance(targetPath, envelope.RecipeId, forkedFrom);

                var installedName = Path.GetFileNameWithoutExtension(targetPath);
                return Results.Ok(new RecipeInstallResponse
                {
                    InstalledPath = targetPath,
                    Name = installedName,
                    Kind = envelope.Kind,
                    ActivationHint = "belrorex recipe install \"" + targetPath + "\" (hydrate references from local sources)",
                });
            }

            // Reached only when none of the five payloads above is set; the generation config is
            // taken as the remaining case.
            var manifest = validation.GenerationConfig!;
            var manifestPath = recipeStore.GetManifestPath(name);
            if (File.Exists(manifestPath) && !request.Force)
            {
                return Results.Conflict(new RecipeErrorResponse
                {
                    Error = "'" + Path.GetFileName(manifestPath)
                            + "' already exists in the recipes store; re-run with force to overwrite.",
                });
            }

            // The manifest writes itself through ToJson instead of one of the serializer option
            // sets above.
            await File.WriteAllTextAsync(manifestPath, manifest.ToJson());
            recipeStore.RecordProvenance(manifestPath, envelope.RecipeId, forkedFrom);

            // The hint quotes the full manifest path, which generate --from-manifest takes
            // directly.
            return Results.Ok(new RecipeInstallResponse
            {
                InstalledPath = manifestPath,
                Name = name,
                Kind = envelope.Kind,
                ActivationHint = "belrorex generate --from-manifest \"" + manifestPath + "\"",
            });
        }).Produces<RecipeInstallResponse>();

        // Verify needs no service: it only recomputes the identity from the envelope and compares
        // it with the id the envelope states.
        group.MapPost("/recipe/verify", (RecipeArtifactRequest request) =>
        {
            var resolved = ResolveArtifact(request.Artifact);
            if (resolved.IsFailure)
            {
                return Results.BadRequest(new RecipeErrorResponse { Error = resolved.Error!.Message });
            }

            var envelope = resolved.Value!;
            // RecipeIdentity.Compute derives the id from the envelope's contents, so a changed
            // payload gives a different computed id.
            var computed = RecipeIdentity.Compute(envelope);

            // The comparison ignores letter case, so ids that differ only in case still verify;
            // both ids are returned so a mismatch can be inspected.
            return Results.Ok(new RecipeVerifyResponse
            {
                Verified = string.Equals(computed, envelope.RecipeId, StringComparison.OrdinalIgnoreCase),
                RecipeId = envelope.RecipeId,
                ComputedId = computed,
            });
        }).Produces<RecipeVerifyResponse>();

        // Returned for fluent chaining of further mappings on the same group.
        return group;
    }

    /// <summary>
    /// Accept either a recipe link or a raw recipe-envelope JSON shard.
    /// </summary>
    private static Result<RecipeEnvelope> ResolveArtifact(string artifact) =>
        string.IsNullOrWhiteSpace(artifact)
            ? Result<RecipeEnvelope>.Failure(Error.Create("RECIPE_ARTIFACT_EMPTY", "artifact is required"))
            : (RecipeLinkCodec.IsLink(artifact)
                ? RecipeArtifactReader.ReadLink(artifact)
                : RecipeArtifactReader.Read(artifact));

    /// <summary>
    /// Always returns a summary, even when the payload cannot be read, so show can still report the
    /// envelope's identity.
    /// </summary>
    private static RecipeVendorProfileSummary SummarizeVendorProfile(RecipeEnvelope envelope)
    {
        VendorConfiguration? profile = null;
        try
        {
            // Only JsonException is caught here; any other exception from deserialization
            // propagates out of the show request.
            profile = JsonSerializer.Deserialize<VendorConfiguration>(envelope.Payload, VendorProfileLenientRead);
        }
        catch (JsonException)
        {
            // Malformed payload: surface the identity-level summary only.
        }

        // Every field is null-propagated: an unreadable or JSON-null payload gives null strings
        // and zero counts rather than an error.
        return new RecipeVendorProfileSummary
        {
            Address = profile?.Address?.ToString(),
            VendorName = profile?.Signature?.Name,
            VendorVersion = profile?.Signature?.Version,
            Confidence = profile?.Signature?.Confidence,
            MessagePatternCount = profile?.MessagePatterns?.Count ?? 0,
            SegmentPatternCount = profile?.FieldPatterns?.SegmentPatterns?.Count ?? 0,
            DeviationCount = profile?.FormatDeviations?.Count ?? 0,
            InstallsTo = "~/.belrorex/configs/local/shared/<name>.json (activate with belrorex config use --name <name>)",
        };
    }

    /// <summary>
    /// Returns null on any failure to parse the manifest, which leaves GenerationConfig empty in
    /// the show response.
    /// </summary>
    private static RecipeGenerationConfigSummary? SummarizeGenerationConfig(RecipeEnvelope envelope)
    {
        try
        {
            // Same parser as the export manifest branch, applied to the payload's raw text.
            var manifest = GenerationRunManifest.FromJson(envelope.Payload.GetRawText());
            return new RecipeGenerationConfigSummary
            {
                Standard = manifest.Standard,
                MessageType = manifest.MessageType,
                Count = manifest.Count,
                RootSeed = manifest.RootSeed,
                DeterminismVersion = manifest.DeterminismVersion,
                EngineVersion = manifest.EngineVersion,
                InstallsTo = "~/.belrorex/recipes/<name>.manifest.json (use with belrorex generate --from-manifest)",
            };
        }
        catch (Exception)
        {
            // Any exception, not just JSON errors, collapses to no summary.
            return null;
        }
    }

    /// <summary>
    /// Returns null when the payload cannot be read as an endpoint set, unlike the vendor summary,
    /// which always returns an object.
    /// </summary>
    private static RecipeConformEndpointSummary? SummarizeConformEndpointSet(RecipeEnvelope envelope)
    {
        ConformEndpointSet? set = null;
        try
        {
            // Only JsonException is caught; other exceptions propagate to the request.
            set = JsonSerializer.Deserialize<ConformEndpointSet>(envelope.Payload, ConformEndpointRead);
        }
        catch (JsonException)
        {
            // Malformed payload: no summary.
        }

        // Also covers a payload that is JSON null, which deserializes without throwing.
        if (set is null)
        {
            return null;
        }

        // A missing endpoint list becomes an empty one and a missing SelectedResources becomes an
        // empty list, so the view never carries null collections.
        var entries = (set.Endpoints ?? new List<ConformEndpointEntry>())
            .Select(e => new RecipeConformEndpointEntryView
            {
                Name = e.Name,
                Endpoint = e.Endpoint,
                Environment = e.Environment,
                IgFilter = e.IgFilter,
                SelectedResources = e.SelectedResources ?? new List<string>(),
                CiMode = e.CiMode,
            })
            .ToList();

        // EndpointCount is taken from the projected list, so a set with no endpoints reports 0.
        return new RecipeConformEndpointSummary
        {
            EndpointCount = entries.Count,
            Endpoints = entries,
            InstallsTo = "~/.belrorex/configs/conform/shared/<name>.json (run with belrorex conform --endpoint-set <name>)",
        };
    }

    /// <summary>
    /// Copies only the rule id and message into the response shape.
    /// </summary>
    private static RecipeViolationResponse ToViolationResponse(RecipeViolation violation) => new()
    {
        RuleId = violation.RuleId,
        Message = violation.Message,
    };

    /// <summary>
    /// Treats null, empty and whitespace-only strings alike, so "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
