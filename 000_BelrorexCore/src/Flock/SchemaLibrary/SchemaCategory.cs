namespace Belrorex.Flock.SchemaLibrary;

/// <summary>What kind of system a library schema models.</summary>
public enum SchemaCategory
{
    /// <summary>Clinical records: patients, encounters, diagnoses, results.</summary>
    Clinical,

    /// <summary>Payer records: members, claims, claim lines.</summary>
    Claims,
}
