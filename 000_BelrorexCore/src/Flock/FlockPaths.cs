namespace Belrorex.Flock;

/// <summary>Where Flock keeps its local state (learned profiles, seed ledgers, population configs).</summary>
public static class FlockPaths
{
    /// <summary>The default root: <c>~/.belrorex/flock</c>.</summary>
    public static string DefaultRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "flock");

    /// <summary>A file-safe form of <paramref name="name"/>: letters, digits, '-', '_' and '.' are kept, the rest become '_'.</summary>
    public static string SafeFileName(string name) =>
        new(name.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
}
