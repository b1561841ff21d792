using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Deidentification;

/// <summary>De-identifies exported FHIR resources under one shared context.</summary>
public interface IExportDeidentifier
{
    /// <summary>Returns the de-identified copy of <paramref name="resource"/>.</summary>
    Resource Apply(Resource resource);
}
