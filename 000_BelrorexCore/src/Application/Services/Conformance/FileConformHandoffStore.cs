using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// Handoffs as <c>{id}.conform-handoff.json</c> documents under a directory (the program's data
/// folder). Claiming renames the document to <c>{id}.conform-handoff.claimed.json</c>; the rename
/// is atomic, so a handoff is claimed once.
/// </summary>
public sealed class FileConformHandoffStore : IConformHandoffStore
{
    /// <summary>The schema version this build writes and reads.</summary>
    public const int CurrentSchemaVersion = 1;

    private const string PendingExtension = ".conform-handoff.json";
    private const string ClaimedExtension = ".conform-handoff.claimed.json";

    private readonly string _root;

    /// <summary>Keeps handoffs under <paramref name="root"/>.</summary>
    public FileConformHandoffStore(string root)
    {
        _root = root;
    }

    /// <inheritdoc />
    public async Task<Result<ConformHandoff>> DepositAsync(ConformHandoff handoff, CancellationToken cancellationToken = default)
    {
        if (!ConformJson.IsSafeId(handoff.HandoffId))
        {
            return Fail("CONFORM_HANDOFF_INVALID", $"'{handoff.HandoffId}' is not a usable handoff id.");
        }

        var badUrl = handoff.Endpoints.FirstOrDefault(e => !IsHttpUrl(e.BaseUrl));
        if (badUrl is not null)
        {
            return Fail("CONFORM_HANDOFF_INVALID", $"'{badUrl.BaseUrl}' is not an http(s) base URL.");
        }

        var document = new JsonObject
        {
            ["schemaVersion"] = CurrentSchemaVersion,
            ["handoff"] = JsonSerializer.SerializeToNode(handoff, ConformJson.Options),
        };

        Directory.CreateDirectory(_root);
        await ConformJson.WriteAtomicAsync(Path.Combine(_root, handoff.HandoffId + PendingExtension),
            document.ToJsonString(ConformJson.Options), cancellationToken);
        return Result<ConformHandoff>.Success(handoff);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<ConformHandoff>>> ListPendingAsync(CancellationToken cancellationToken = default)
    {
        var pending = new List<ConformHandoff>();
        if (Directory.Exists(_root))
        {
            foreach (var path in Directory.EnumerateFiles(_root, "*" + PendingExtension).Order(StringComparer.Ordinal))
            {
                var read = await ReadAsync(path, cancellationToken);
                if (read.IsFailure)
                {
                    return Result<IReadOnlyList<ConformHandoff>>.Failure(read.Error);
                }

                pending.Add(read.Value);
            }
        }

        return Result<IReadOnlyList<ConformHandoff>>.Success(pending.OrderBy(h => h.CreatedAtUtc).ToArray());
    }

    /// <inheritdoc />
    public async Task<Result<ConformHandoff>> ClaimAsync(string handoffId, CancellationToken cancellationToken = default)
    {
        if (!ConformJson.IsSafeId(handoffId))
        {
            return Fail("CONFORM_HANDOFF_NOT_FOUND", $"No handoff '{handoffId}' exists.");
        }

        var pending = Path.Combine(_root, handoffId + PendingExtension);
        var claimed = Path.Combine(_root, handoffId + ClaimedExtension);
        try
        {
            File.Move(pending, claimed, overwrite: false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or IOException)
        {
            return File.Exists(claimed)
                ? Fail("CONFORM_HANDOFF_ALREADY_CLAIMED", $"Handoff '{handoffId}' has already been claimed.")
                : Fail("CONFORM_HANDOFF_NOT_FOUND", $"No handoff '{handoffId}' exists.");
        }

        return await ReadAsync(claimed, cancellationToken);
    }

    /// <inheritdoc />
    public Task ReleaseAsync(string handoffId, CancellationToken cancellationToken = default)
    {
        File.Move(Path.Combine(_root, handoffId + ClaimedExtension), Path.Combine(_root, handoffId + PendingExtension), overwrite: false);
        return Task.CompletedTask;
    }

    private static async Task<Result<ConformHandoff>> ReadAsync(string path, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(path);
        try
        {
            if (JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken)) is not JsonObject document)
            {
                return Fail("CONFORM_HANDOFF_CORRUPT", $"Handoff file '{name}' is not a JSON object.");
            }

            if (document["schemaVersion"] is not JsonValue schemaNode
                || !schemaNode.TryGetValue<int>(out var schemaVersion)
                || schemaVersion != CurrentSchemaVersion)
            {
                return Fail("CONFORM_HANDOFF_SCHEMA_UNSUPPORTED",
                    $"Handoff file '{name}' is not schema version {CurrentSchemaVersion}.");
            }

            var handoff = document["handoff"].Deserialize<ConformHandoff>(ConformJson.Options);
            return handoff is null
                ? Fail("CONFORM_HANDOFF_CORRUPT", $"Handoff file '{name}' holds no handoff.")
                : Result<ConformHandoff>.Success(handoff);
        }
        catch (JsonException ex)
        {
            return Fail("CONFORM_HANDOFF_CORRUPT", $"Handoff file '{name}' cannot be read: {ex.Message}");
        }
    }

    private static bool IsHttpUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static Result<ConformHandoff> Fail(string code, string message) =>
        Result<ConformHandoff>.Failure(Error.Create(code, message));
}
