using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// Conformance projects as one <c>{id}.conform-project.json</c> document each, under a directory
/// (the program's data folder). A document carries its <c>schemaVersion</c> beside the project.
/// </summary>
public sealed class FileConformProjectStore : IConformProjectStore
{
    /// <summary>The schema version this build writes and reads.</summary>
    public const int CurrentSchemaVersion = 1;

    private const string FileExtension = ".conform-project.json";

    private readonly string _root;

    /// <summary>Keeps projects under <paramref name="root"/>.</summary>
    public FileConformProjectStore(string root)
    {
        _root = root;
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<string>>> ListAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> ids = Directory.Exists(_root)
            ? Directory.EnumerateFiles(_root, "*" + FileExtension)
                .Select(p => Path.GetFileName(p)[..^FileExtension.Length])
                .Order(StringComparer.Ordinal)
                .ToArray()
            : [];
        return Task.FromResult(Result<IReadOnlyList<string>>.Success(ids));
    }

    /// <inheritdoc />
    public async Task<Result<ConformProject>> LoadAsync(string projectId, CancellationToken cancellationToken = default)
    {
        if (!ConformJson.IsSafeId(projectId))
        {
            return Fail<ConformProject>("CONFORM_PROJECT_INVALID", $"'{projectId}' is not a usable project id.");
        }

        var path = PathFor(projectId);
        if (!File.Exists(path))
        {
            return Fail<ConformProject>("CONFORM_PROJECT_NOT_FOUND", $"No project '{projectId}' exists.");
        }

        JsonObject? document;
        try
        {
            document = JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken)) as JsonObject;
        }
        catch (JsonException ex)
        {
            return Fail<ConformProject>("CONFORM_PROJECT_CORRUPT", $"Project '{projectId}' is not readable JSON: {ex.Message}");
        }

        if (document is null)
        {
            return Fail<ConformProject>("CONFORM_PROJECT_CORRUPT", $"Project '{projectId}' is not a JSON object.");
        }

        if (document["schemaVersion"] is not JsonValue schemaNode || !schemaNode.TryGetValue<int>(out var schemaVersion))
        {
            return Fail<ConformProject>("CONFORM_PROJECT_SCHEMA_MISSING", $"Project '{projectId}' carries no schema version.");
        }

        if (schemaVersion > CurrentSchemaVersion)
        {
            return Fail<ConformProject>("CONFORM_PROJECT_SCHEMA_TOO_NEW",
                $"Project '{projectId}' has schema version {schemaVersion}; this build reads up to {CurrentSchemaVersion}.");
        }

        if (schemaVersion < CurrentSchemaVersion)
        {
            return Fail<ConformProject>("CONFORM_PROJECT_SCHEMA_UNSUPPORTED",
                $"Project '{projectId}' has schema version {schemaVersion}, which this build does not read.");
        }

        try
        {
            var project = document["project"].Deserialize<ConformProject>(ConformJson.Options);
            return project is null || project.ProjectId != projectId
                ? Fail<ConformProject>("CONFORM_PROJECT_CORRUPT", $"Project '{projectId}' does not hold that project.")
                : Result<ConformProject>.Success(project);
        }
        catch (JsonException ex)
        {
            return Fail<ConformProject>("CONFORM_PROJECT_CORRUPT", $"Project '{projectId}' cannot be read: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result> SaveAsync(ConformProject project, CancellationToken cancellationToken = default)
    {
        if (!ConformJson.IsSafeId(project.ProjectId) || string.IsNullOrWhiteSpace(project.Name))
        {
            return Result.Failure(Error.Create("CONFORM_PROJECT_INVALID", "A project needs a usable id and a name."));
        }

        var document = new JsonObject
        {
            ["schemaVersion"] = CurrentSchemaVersion,
            ["project"] = JsonSerializer.SerializeToNode(project, ConformJson.Options),
        };

        Directory.CreateDirectory(_root);
        await ConformJson.WriteAtomicAsync(PathFor(project.ProjectId), document.ToJsonString(ConformJson.Options), cancellationToken);
        return Result.Success();
    }

    /// <inheritdoc />
    public Task<Result<bool>> DeleteAsync(string projectId, CancellationToken cancellationToken = default)
    {
        if (!ConformJson.IsSafeId(projectId))
        {
            return Task.FromResult(Fail<bool>("CONFORM_PROJECT_INVALID", $"'{projectId}' is not a usable project id."));
        }

        var path = PathFor(projectId);
        var existed = File.Exists(path);
        if (existed)
        {
            File.Delete(path);
        }

        return Task.FromResult(Result<bool>.Success(existed));
    }

    private string PathFor(string projectId) => Path.Combine(_root, projectId + FileExtension);

    private static Result<T> Fail<T>(string code, string message) => Result<T>.Failure(Error.Create(code, message));
}
