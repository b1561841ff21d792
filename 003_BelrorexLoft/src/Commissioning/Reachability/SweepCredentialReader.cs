/*
 * Wraps another credential reader and passes each resolution through unchanged, while recording
 * every non-empty secret it returned. A secret containing '=' is also parsed as a connection
 * string, and the values of password-like keys are recorded too, so a fragment of the secret that
 * appears on its own is still caught. Redact and ContainsMaterial consult this set under the same
 * lock as ReadAsync, so they can run alongside reads. Dispose empties the set, and nothing is
 * matched until later reads add material.
 */
using System.Data.Common;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// Remembers each credential material after a real store resolution, then lets
/// sweep analysis and persistence redact the exact secret values that were just
/// resolved rather than guessing from diagnostic text.
/// </summary>
internal sealed class SweepCredentialReader : IDependencyCredentialReader, IDisposable
{
    private IDependencyCredentialReader inner;

    private readonly object _gate = new();
    private readonly HashSet<string> _material = new(StringComparer.Ordinal);

    public SweepCredentialReader(IDependencyCredentialReader inner)
    {
        this.inner = inner;
    }

    public async Task<DependencyCredentialResolution> ReadAsync(string secureStoreKey, CancellationToken cancellationToken = default)
    {
        DependencyCredentialResolution resolution = await inner
            .ReadAsync(secureStoreKey, cancellationToken)
            .ConfigureAwait(false);
        DependencyCredential? credential = resolution.Credential;

        if (credential is { Secret.Length: > 0 })
        {
            lock (_gate)
            {
                _material.Add(credential.Secret);
                if (credential.Secret.Contains('='))
                {
                    try
                    {
                        DbConnectionStringBuilder parsed = new() { ConnectionString = credential.Secret };
                        foreach (string key in parsed.Keys)
                        {
                            // Spaces, underscores and hyphens are removed and the result is
                            // lowercased, so "Client_Secret" and "client secret" both match
                            // clientsecret.
                            string normalized = key.Replace(" ", "")
                                .Replace("_", "")
                                .Replace("-", "")
                                .ToLowerInvariant();
                            if (normalized is not ("password" or "pwd" or "accesstoken" or "token" or "clientsecret"))
                            {
                                continue;
                            }

                            if (parsed[key] is string value &&
                                value.Length > 0)
                            {
                                _material.Add(value);
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // The exact secret is still redacted even when it is
                        // not a valid connection string.
                    }
                }
            }
        }

        return resolution;
    }

    internal string? Redact(string? value)
    {
        if (value is null)
        {
            return null;
        }
        lock (_gate)
        {
            // Longest secrets are replaced first. With secrets "abc" and "abcdef", replacing "abc"
            // first would leave "[redacted]def" behind.
            foreach (string secret in _material.OrderByDescending(s => s.Length))
            {
                value = value.Replace(secret, "[redacted]", StringComparison.Ordinal);
            }
        }
        return value;
    }

    internal bool ContainsMaterial(string json)
    {
        lock (_gate)
        {
            return _material.Any(secret =>
            {
                if (json.Contains(secret, StringComparison.Ordinal))
                {
                    return true;
                }
                // The first and last characters of the serialized secret are trimmed, so an
                // escaped copy of the secret inside a larger JSON text is also found.
                string encoded = MetadataDriftJson.Serialize(secret);
                return json.Contains(encoded.Substring(1, encoded.Length - 2), StringComparison.Ordinal);
            });
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _material.Clear();
        }
    }
}
