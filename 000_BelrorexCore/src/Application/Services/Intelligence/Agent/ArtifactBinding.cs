using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>Binds an agent run to the artifact it was started on by the artifact's digest.</summary>
public static class ArtifactBinding
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text; null when there is no text.</summary>
    public static string? Digest(string? content) =>
        string.IsNullOrEmpty(content)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
}
