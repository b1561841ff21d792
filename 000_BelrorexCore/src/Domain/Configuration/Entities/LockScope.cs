namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>What the values a lock session pins stand for.</summary>
public enum LockScope
{
    /// <summary>One patient's identity and demographics.</summary>
    Patient,

    /// <summary>One visit or encounter.</summary>
    Encounter,

    /// <summary>The sending or receiving facility.</summary>
    Facility,

    /// <summary>A provider or clinician.</summary>
    Provider,

    /// <summary>Any other set of fields.</summary>
    Custom
}
