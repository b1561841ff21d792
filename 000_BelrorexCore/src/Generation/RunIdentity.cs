using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Core.Generation;

/// <summary>
/// A run's id: <c>run_</c> and the first 32 hex digits of the SHA-256 over the manifest's JSON and
/// the output digest, so the same request with the same output has the same id.
/// </summary>
public static class RunIdentity
{
    public static string Compute(GenerationRunManifest manifest, string outputHash)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson.Of(manifest.ToJson()) + "\n" + outputHash.ToLowerInvariant()));
        return "run_" + Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }
}
