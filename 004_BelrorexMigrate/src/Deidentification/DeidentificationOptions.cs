using System;
using System.Security.Cryptography;
using System.Text;
using Belrorex.Migrate.Reconciliation;

namespace Belrorex.Migrate.Deidentification
{
    /// <summary>
    /// Configuration options for de-identification operations.
    /// </summary>
    /// <param name="Salt">The salt used for cryptographic operations in de-identification</param>
    /// <param name="DateShift">The time shift to apply to dates during de-identification</param>
    public sealed record DeidentificationOptions(
        string? Salt,
        TimeSpan DateShift)
    {
        /// <summary>
        /// Gets a short non-reversible fingerprint of the salt for comparison purposes.
        /// </summary>
        public string SaltFingerprint
        {
            get
            {
                // A null or empty salt yields an empty fingerprint, not a hash of empty input.
                if (string.IsNullOrEmpty(Salt))
                {
                    return string.Empty;
                }

                // Hashing the UTF-8 bytes makes equal salts always give equal fingerprints.
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt));
                // Keeps only the first 8 of the 32 hash bytes, giving 16 lowercase hex characters
                // for comparing runs without exposing the salt.
                return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Creates a persistence-safe snapshot of the deidentification options.
        /// This snapshot excludes the actual salt value and only records a fingerprint.
        /// </summary>
        /// <returns>A <see cref="DeidentificationOptionsSnapshot"/> containing safe audit data.</returns>
        public DeidentificationOptionsSnapshot ToSnapshot() => new(
            SaltFingerprint,
            (int)Math.Round(DateShift.TotalDays));
    }
}
