using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Core.Infrastructure.Data;

/// <summary>
/// The content-id of an installed package directory: SHA-256 over every file, taken in ordinal
/// order of its relative path ('/'-separated), each contributing its path, a zero byte and the
/// SHA-256 of its bytes. Lowercase hex, so the same content gives the same id on every host.
/// </summary>
public static class ArtifactPackageDigest
{
    public static Result<string> Compute(string packageDirectory)
    {
        if (string.IsNullOrWhiteSpace(packageDirectory) || !Directory.Exists(packageDirectory))
        {
            return Result<string>.Failure(Error.Create("PACKAGE_DIRECTORY_NOT_FOUND", $"No package directory at '{packageDirectory}'."));
        }

        try
        {
            var files = Directory.EnumerateFiles(packageDirectory, "*", SearchOption.AllDirectories)
                .Select(path => (Path: path, Relative: Path.GetRelativePath(packageDirectory, path).Replace('\\', '/')))
                .OrderBy(file => file.Relative, StringComparer.Ordinal);

            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var file in files)
            {
                digest.AppendData(Encoding.UTF8.GetBytes(file.Relative));
                digest.AppendData([0]);
                using var stream = File.OpenRead(file.Path);
                digest.AppendData(SHA256.HashData(stream));
            }

            return Result<string>.Success(Convert.ToHexStringLower(digest.GetHashAndReset()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result<string>.Failure(Error.Create("PACKAGE_DIGEST_UNREADABLE", exception.Message));
        }
    }
}
