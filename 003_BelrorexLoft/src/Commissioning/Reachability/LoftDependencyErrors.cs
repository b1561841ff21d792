/*
 * Holds the error codes for dependency handling, each LOFT_DEPENDENCY_ followed by its member name
 * in upper snake case.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Typed fail-loud reasons; raw target text is never included.</summary>
public static class LoftDependencyErrors
{
    public const string DependencyIdUnsafe = "LOFT_DEPENDENCY_ID_UNSAFE";
    public const string DependencyDuplicate = "LOFT_DEPENDENCY_DUPLICATE";
    public const string DependencyNotFound = "LOFT_DEPENDENCY_NOT_FOUND";
    public const string DependencyTargetInvalid = "LOFT_DEPENDENCY_TARGET_INVALID";
    /// <summary>
    /// Target and credential secret findings have separate codes, so the two cases stay
    /// distinguishable by value.
    /// </summary>
    public const string DependencyTargetSecretDetected = "LOFT_DEPENDENCY_TARGET_SECRET_DETECTED";
    public const string DependencyCredentialSecretDetected = "LOFT_DEPENDENCY_CREDENTIAL_SECRET_DETECTED";
}
