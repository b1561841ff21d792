namespace Belrorex.Core.Infrastructure.Data;

/// <summary>
/// Where artifact contexts live on disk: one directory per context under the root, each
/// holding its installed packages under <c>packages/</c>, one directory per package version.
/// </summary>
public static class ArtifactContextPaths
{
    /// <summary>The longest context id accepted.</summary>
    public const int MaxContextIdLength = 128;

    /// <summary>The default root: <c>~/.belrorex/contexts</c>.</summary>
    public static string ResolveRootDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "contexts");

    /// <summary>
    /// True when the id is safe to use as one path segment: letters, digits, hyphen, underscore
    /// and period only, not starting with a period, at most <see cref="MaxContextIdLength"/> long.
    /// </summary>
    public static bool IsValidContextId(string? contextId)
    {
        if (string.IsNullOrEmpty(contextId) || contextId.Length > MaxContextIdLength || contextId[0] == '.')
        {
            return false;
        }

        return contextId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');
    }

    /// <summary>The directory holding a context's installed packages.</summary>
    /// <exception cref="ArgumentException">The context id is not path-safe.</exception>
    public static string PackagesRoot(string rootDirectory, string contextId)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        if (!IsValidContextId(contextId))
        {
            throw new ArgumentException($"'{contextId}' is not a path-safe context id.", nameof(contextId));
        }

        return Path.Combine(rootDirectory, contextId, "packages");
    }
}
