/*
 * Exposes three POST routes that replay a recorded generation run through IManifestReplayService
 * and compare or produce output hashes with RunHashing. Replay and verify turn the incoming string
 * into a RunArtifact through ResolveArtifact. Share instead parses a manifest JSON object and
 * builds a new envelope and link. Each route returns BadRequest with a RunErrorResponse at the
 * first failing step, so later steps run only on valid input. Only replay records a metering event
 * and sits behind a free-tier cap.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;

public static class RunEndpoints
{
    public static RouteGroupBuilder MapRunEndpoints(this RouteGroupBuilder group)
    {
        // Sets the effective seed and determinism version as headers before metering, both
        // formatted with the invariant culture so the digits do not depend on the server's locale.
        group.MapPost("/run/replay", async (
            RunArtifactRequest request,
            HttpResponse httpResponse,
            [FromServices] IManifestReplayService replayService,
            [FromServices] IUsageMeteringService metering
        ) =>
        {
            var resolved = ResolveArtifact(request.Artifact);
            if (resolved.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = resolved.Error.Message });
            }
            var artifact = resolved.Value!;
            var replay = await replayService.ReplayAsync(artifact.Manifest);
            if (replay.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = replay.Error.Message });
            }

            httpResponse.Headers["X-Belrorex-Effective-Seed"] = replay.Value!.EffectiveSeed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            httpResponse.Headers["X-Belrorex-Determinism-Version"] = GenerationDeterminism.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Metering runs only after a successful resolve and replay, so failures are not
            // counted; the quantity is the number of replayed messages (a 10-message replay
            // records 10), with the manifest's message type and cached=true as details.
            await metering.RecordEventAsync(
                "message_generated",
                replay.Value.Messages.Count,
                JsonSerializer.Serialize(new
                {
                    message_type = artifact.Manifest.MessageType,
                    cached = true
                })
            );

            // HashMatched has three states: null when the artifact has no envelope or verification
            // block, otherwise whether the recomputed output hash equals the stored one, ignoring
            // case. Per-message hashes are not requested because only the overall hash is
            // compared.
            var verification = artifact.Envelope?.Verification;
            var recomputed = verification is null
                ? (bool?)null
                : string.Equals(RunHashing.Compute(replay.Value.Messages, false).OutputHash, verification.OutputHash, StringComparison.OrdinalIgnoreCase);

            return Results.Ok(new RunReplayResponse
            {
                Messages = replay.Value.Messages,
                EffectiveSeed = replay.Value.EffectiveSeed,
                RunId = artifact.Envelope?.RunId,
                Standard = artifact.Manifest.Standard,
                MessageType = artifact.Manifest.MessageType,
                Count = artifact.Manifest.Count,
                DeterminismVersionMatch = replay.Value.DeterminismVersionMismatch ? false : null,
                HashMatched = recomputed
            });
        })
        .RequireFreeTierCap("message_generated", 100)
        .Produces<RunReplayResponse>();

        // A hash mismatch is reported rather than rejected: it still returns 200 with Verified
        // false, while a missing verification block is a 400.
        group.MapPost("/run/verify", async (
            RunArtifactRequest request,
            [FromServices] IManifestReplayService replayService
        ) =>
        {
            var resolved = ResolveArtifact(request.Artifact);
            if (resolved.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = resolved.Error.Message });
            }

            var artifact = resolved.Value!;
            var envelope = artifact.Envelope;
            if (envelope?.Verification is null)
            {
                return Results.BadRequest(new RunErrorResponse { Error = "no verification block" });
            }

            var manifest = artifact.Manifest;
            var envelopeVerification = envelope.Verification;
            var replay = await replayService.ReplayAsync(manifest);
            if (replay.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = replay.Error.Message });
            }

            // Per-message hashes are computed only for manifests of at most 64 messages: Count 64
            // includes them, 65 does not, and without them no diverging index can be reported.
            var includeMessageHashes = manifest.Count <= 64;
            var recomputed = RunHashing.Compute(replay.Value!.Messages, includeMessageHashes);
            var verified = string.Equals(recomputed.OutputHash, envelopeVerification.OutputHash, StringComparison.OrdinalIgnoreCase);

            int? firstDiverging = null;
            // The search for the first differing message runs only when the overall hashes differ
            // and both sides have per-message hashes; a negative index from FirstDivergingIndex
            // leaves the field null.
            if (!verified && envelopeVerification.MessageHashes is { Count: > 0 } leftHashes && recomputed.MessageHashes is not null)
            {
                var idx = RunHashing.FirstDivergingIndex(leftHashes, recomputed.MessageHashes);
                if (idx >= 0)
                {
                    firstDiverging = idx;
                }
            }

            return Results.Ok(new RunVerifyResponse
            {
                Verified = verified,
                OutputHash = recomputed.OutputHash,
                ExpectedHash = envelopeVerification.OutputHash,
                DeterminismVersionMatch = manifest.DeterminismVersion == GenerationDeterminism.Version,
                FirstDivergingIndex = firstDiverging
            });
        })
        .Produces<RunVerifyResponse>();

        group.MapPost("/run/share", async (
            RunShareRequest request,
            [FromServices] IManifestReplayService replayService,
            [FromServices] IShareProfileValidator shareProfileValidator
        ) =>
        {
            // A missing manifest, or one that is an array, string or other non-object, is rejected
            // before any parsing.
            if (request.Manifest is not JsonElement manifestElement || manifestElement.ValueKind != JsonValueKind.Object)
            {
                return Results.BadRequest(new RunErrorResponse { Error = "manifest is required" });
            }

            GenerationRunManifest manifest;
            try
            {
                manifest = GenerationRunManifest.FromJson(manifestElement.GetRawText());
            }
            catch (Exception ex)
            {
                // Any exception from FromJson becomes a 400 carrying that exception's message.
                return Results.BadRequest(new RunErrorResponse { Error = $"malformed manifest: {ex.Message}" });
            }

            // CreatedAt comes from the server's UTC clock at request time, so sharing the same
            // manifest twice yields different meta.
            var meta = new RunMeta
            {
                Title = NullIfBlank(request.Title),
                Description = NullIfBlank(request.Description),
                CreatedAt = DateTime.UtcNow
            };

            // Share-profile checks run before replay, so an unshareable manifest triggers no
            // generation; all violation messages are joined with "; ".
            var shareCheck = shareProfileValidator.Validate(manifest, meta);
            if (!shareCheck.IsShareable)
            {
                var violations = string.Join("; ", shareCheck.Violations.Select(v => v.Message));
                return Results.BadRequest(new RunErrorResponse { Error = $"not shareable: {violations}" });
            }

            var replay = await replayService.ReplayAsync(manifest);
            if (replay.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = replay.Error.Message });
            }

            var includeMessageHashes = manifest.Count <= 64;
            var computed = RunHashing.Compute(replay.Value!.Messages, includeMessageHashes);
            // The run id is computed from the manifest and output hash only, so title, description
            // and timestamp do not change it.
            var runId = RunIdentity.Compute(manifest, computed.OutputHash);

            var envelope = new RunEnvelope
            {
                RunId = runId,
                Manifest = manifest,
                Verification = new RunVerification
                {
                    OutputHash = computed.OutputHash,
                    MessageHashes = computed.MessageHashes
                },
                Meta = meta
            };

            // If encoding the envelope into a link fails, nothing is returned but the 400.
            var encoded = RunLinkCodec.EncodeShareUrl(envelope);
            if (encoded.IsFailure)
            {
                return Results.BadRequest(new RunErrorResponse { Error = encoded.Error.Message });
            }

            // The envelope is written with its own ToJson and parsed back into a JsonElement, so
            // the response carries it in the shape ToJson produces.
            var envelopeText = envelope.ToJson();
            var envelopeJson = JsonSerializer.Deserialize<JsonElement>(envelopeText);

            return Results.Ok(new RunShareResponse
            {
                Envelope = envelopeJson,
                Link = encoded.Value!,
                RunId = runId
            });
        })
        .Produces<RunShareResponse>();

        return group;
    }

    /// <summary>
    /// Null, empty or whitespace input fails with RUN_ARTIFACT_EMPTY; otherwise the string is read
    /// as a share link when RunLinkCodec recognises one and as raw artifact text if not.
    /// </summary>
    private static Result<RunArtifact> ResolveArtifact(string artifact)
    {
        if (string.IsNullOrWhiteSpace(artifact))
        {
            return Result<RunArtifact>.Failure(Error.Create("RUN_ARTIFACT_EMPTY", "artifact is required"));
        }

        return RunLinkCodec.IsLink(artifact)
            ? RunArtifactReader.ReadLink(artifact)
            : RunArtifactReader.Read(artifact);
    }

    /// <summary>
    /// Whitespace-only strings become null; any other value is returned unchanged, not trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
