namespace Belrorex.Migrate.Ccda;

/// <summary>Renders a patient's clinical data as a clinical document.</summary>
public interface IClinicalDocumentGenerator
{
    /// <summary>Returns the document XML.</summary>
    string Generate(CcdaPatientData data);
}
