using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Core.Generation;

/// <summary>The digests of a run's output: one per message and one over them all.</summary>
public sealed record RunHashes(string OutputHash, IReadOnlyList<string>? MessageHashes);

/// <summary>
/// Digests generated messages: each message's SHA-256 (lower-case hex, line ends folded to CR), and
/// the output's SHA-256 over those digests in order, so the output digest is the same whether or
/// not the per-message ones are kept.
/// </summary>
public static class RunHashing
{
    public static RunHashes Compute(IReadOnlyList<string> messages, bool includeMessageHashes)
    {
        var hashes = messages.Select(Hash).ToList();
        var output = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', hashes))));
        return new RunHashes(output, includeMessageHashes ? hashes : null);
    }

    /// <summary>
    /// The first position where the two digest lists differ (the shorter list's length when one
    /// runs out first), or -1 when they are the same.
    /// </summary>
    public static int FirstDivergingIndex(IReadOnlyList<string> expected, IReadOnlyList<string> actual)
    {
        var shared = Math.Min(expected.Count, actual.Count);
        for (var i = 0; i < shared; i++)
        {
            if (!string.Equals(expected[i], actual[i], StringComparison.OrdinalIgnoreCase)) return i;
        }

        return expected.Count == actual.Count ? -1 : shared;
    }

    private static string Hash(string message) =>
        Hex(SHA256.HashData(Encoding.UTF8.GetBytes(message.Replace("\r\n", "\r").Replace('\n', '\r'))));

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
