using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Core.Infrastructure.Intelligence.Artifacts;

/// <summary>
/// Artifact store on the local disk: each artifact is one JSON file named after the SHA-256 of its
/// bytes, so a read can prove the file was not changed since it was written.
/// </summary>
public sealed class FileLumenArtifactStore : ILumenArtifactStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _rootDirectory;
    private readonly TimeProvider _timeProvider;

    public FileLumenArtifactStore(string rootDirectory, TimeProvider? timeProvider = null)
    {
        _rootDirectory = rootDirectory;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<Result<LumenArtifactReference>> PutAsync(LumenArtifactWriteRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ArtifactType))
            return Result<LumenArtifactReference>.Failure(Error.Validation("An artifact needs a type."));

        var artifact = new LumenArtifact
        {
            CodecId = request.CodecId,
            CodecVersion = request.CodecVersion,
            DataClass = request.DataClass,
            Body = request.Body,
            Provenance = request.Provenance,
            CreatedAtUtc = _timeProvider.GetUtcNow(),
            Reference = new LumenArtifactReference { ArtifactType = request.ArtifactType, DataClass = request.DataClass },
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(artifact, Options);
        var id = Convert.ToHexStringLower(SHA256.HashData(bytes));

        Directory.CreateDirectory(_rootDirectory);
        await File.WriteAllBytesAsync(PathOf(id), bytes, cancellationToken).ConfigureAwait(false);

        return Result<LumenArtifactReference>.Success(artifact.Reference with { ArtifactId = id, SizeBytes = bytes.LongLength });
    }

    /// <inheritdoc />
    public async Task<Result<LumenArtifact>> ReadAsync(string artifactId, CancellationToken cancellationToken = default)
    {
        if (!IsArtifactId(artifactId))
            return Result<LumenArtifact>.Failure(Error.Validation($"'{artifactId}' is not an artifact id."));
        var path = PathOf(artifactId);
        if (!File.Exists(path))
            return Result<LumenArtifact>.Failure(Error.Create("ARTIFACT_NOT_FOUND", $"Artifact {artifactId} is not in the local store."));

        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), artifactId, StringComparison.Ordinal))
            return Result<LumenArtifact>.Failure(Error.Create("ARTIFACT_INTEGRITY", $"Artifact {artifactId} does not match its digest."));

        var artifact = JsonSerializer.Deserialize<LumenArtifact>(bytes, Options)!;
        return Result<LumenArtifact>.Success(artifact with
        {
            Reference = artifact.Reference with { ArtifactId = artifactId, SizeBytes = bytes.LongLength }
        });
    }

    private string PathOf(string artifactId) => Path.Combine(_rootDirectory, artifactId + ".json");

    private static bool IsArtifactId(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
