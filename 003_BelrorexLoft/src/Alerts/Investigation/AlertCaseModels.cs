/*
 * Enumerations for alert cases: status, class, data classification, delivery and acknowledgement
 * states, silence scope, resolution code, and the roles and capabilities used for access.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public enum AlertCaseStatus
{
    Open,
    Investigating,
    Resolved
}

public enum AlertCaseClass
{
    ClinicalContent,
    PatientIdentity,
    RoutingProvenance,
    VendorSchemaDrift,
    StructuralConformance,
    DeliveryTransport,
    SecurityPolicy
}

public enum AlertDataClassification
{
    /// <summary>
    /// Synthetic is value 0, so an unset field of this type reads as Synthetic, not Unknown.
    /// </summary>
    Synthetic,
    Deidentified,
    Phi,
    Unknown
}

public enum AlertDeliveryState
{
    NotObserved,
    Delivered,
    Blocked,
    Quarantined,
    Failed
}

public enum AlertAcknowledgementState
{
    /// <summary>
    /// NotExpected is value 0 and is therefore the default acknowledgement state.
    /// </summary>
    NotExpected,
    Pending,
    Accepted,
    Rejected,
    Unknown
}

public enum AlertSilenceScope
{
    Fingerprint,
    Interface,
    Rule
}

public enum AlertResolutionCode
{
    UpstreamCorrected,
    MappingCorrected,
    FalsePositive,
    AcceptedRisk,
    Duplicate,
    Other
}

/// <summary>
/// IAlertRolePolicy maps each of these roles to a subset of the AlertCapability values below.
/// </summary>
public enum AlertRole
{
    Viewer,
    Operator,
    Editor,
    Admin
}

public enum AlertCapability
{
    ViewAlerts,
    RevealEvidence,
    Acknowledge,
    Assign,
    ChangeStatus,
    AddNote,
    CreateSilence,
    Resolve,
    BulkOperate,
    ManageSharedViews
}
