/*
 * String error codes for commission operations. Every code shares the LOFT_COMMISSION_ prefix, so
 * callers can match them by exact value.
 */
namespace Belrorex.Loft.Commissioning;

public static class LoftCommissionErrors
{
    public const string ArtifactUnreadable = "LOFT_COMMISSION_ARTIFACT_UNREADABLE";
    public const string ArtifactRefused = "LOFT_COMMISSION_ARTIFACT_REFUSED";
    public const string OwnerRequired = "LOFT_COMMISSION_OWNER_REQUIRED";
    /// <summary>
    /// CredentialRequired and CredentialNotRequired name opposite conditions and have separate
    /// codes.
    /// </summary>
    public const string CredentialRequired = "LOFT_COMMISSION_CREDENTIAL_REQUIRED";
    public const string CredentialNotRequired = "LOFT_COMMISSION_CREDENTIAL_NOT_REQUIRED";
    public const string CredentialSecretDetected = "LOFT_COMMISSION_CREDENTIAL_SECRET_DETECTED";
    public const string SetIdUnsafe = "LOFT_COMMISSION_SET_ID_UNSAFE";
    public const string Duplicate = "LOFT_COMMISSION_DUPLICATE";
    public const string NotFound = "LOFT_COMMISSION_NOT_FOUND";
    public const string StateConflict = "LOFT_COMMISSION_STATE_CONFLICT";
    /// <summary>
    /// Store read and write failures have separate codes, so a caller can tell an unreadable store
    /// apart from a failed save.
    /// </summary>
    public const string StoreUnreadable = "LOFT_COMMISSION_STORE_UNREADABLE";
    public const string StoreWriteFailed = "LOFT_COMMISSION_STORE_WRITE_FAILED";
}
