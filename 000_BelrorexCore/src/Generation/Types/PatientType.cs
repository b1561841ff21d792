namespace Belrorex.Core.Generation.Types;

/// <summary>The age band of the synthetic patients a generation run makes.</summary>
public enum PatientType
{
    /// <summary>18 to 64 years.</summary>
    Adult,

    /// <summary>1 to 17 years.</summary>
    Pediatric,

    /// <summary>Under 28 days.</summary>
    Neonatal,

    /// <summary>65 years and over.</summary>
    Geriatric
}
