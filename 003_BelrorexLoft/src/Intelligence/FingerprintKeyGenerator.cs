/*
 * Builds a deviation's key from its interface, type and field path, plus a short hash of its
 * expected and observed patterns.
 */
using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Loft.Intelligence;

public static class FingerprintKeyGenerator
{
    public static string Generate(ClassifiedDeviation deviation)
    {
        // Null patterns hash the same as empty ones.
        string patternInput = (deviation.ExpectedPattern ?? string.Empty) + "|" + (deviation.ObservedPattern ?? string.Empty);
        string patternHash = ComputePatternHash(patternInput);
        
        return $"{deviation.InterfaceId}:{deviation.Type}:{deviation.FieldPath}:{patternHash}";
    }
    
    public static string ComputePatternHash(string patternInput)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(patternInput);
        byte[] hash = SHA256.HashData(bytes);
        // Keeps 8 hex characters (the digest's first 4 bytes), lowercased.
        return Convert.ToHexString(hash)[..8].ToLowerInvariant();
    }
}
