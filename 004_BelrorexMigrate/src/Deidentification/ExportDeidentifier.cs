using System.Security.Cryptography;
using Hl7.Fhir.Model;
using Hl7.Fhir.Rest;
using Hl7.Fhir.Serialization;
using Belrorex.Core.Domain.DeIdentification;

namespace Belrorex.Migrate.Deidentification;

/// <summary>
/// Runs FHIR resources through the engine's <see cref="IDeIdentificationService"/>
/// via the canonical FHIR JSON round-trip. The shared
/// <see cref="DeIdentificationContext"/> spans the whole export so
/// patient identifiers, dates, and references stay coherent across resources.
/// </summary>
public sealed class ExportDeidentifier : IExportDeidentifier
{
    /// <summary>
    /// The service receives compact single-line JSON, matching the NDJSON form the export writes.
    /// </summary>
    private static readonly FhirJsonSerializer Serializer = new();

    private static readonly FhirJsonDeserializer Parser = new();

    private readonly IDeIdentificationService _service;
    private readonly DeIdentificationContext _sharedContext;

    public ExportDeidentifier(
        IDeIdentificationService service,
        DeidentificationOptions options)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(options);
        _service = service;

        // An explicit salt passes through unchanged; no salt at all gets a
        // generated value.
        _sharedContext = new DeIdentificationContext
        {
            Salt = options.Salt ?? Guid.NewGuid().ToString("N"),
            DateShift = options.DateShift,
        };
    }

    /// <summary>
    /// Accepts a fully-built shared context so the caller controls the
    /// de-identification context used for every resource.
    /// </summary>
    public ExportDeidentifier(
        IDeIdentificationService service,
        DeIdentificationContext sharedContext)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(sharedContext);
        _service = service;
        _sharedContext = sharedContext;
    }

    public Resource Apply(Resource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);

        // The service works on serialized text, so each resource is round-tripped through FHIR
        // JSON and parsed back as a new object.
        var serialized = Serializer.SerializeToString(resource, pretty: false);
        // Every call uses the same context, which keeps one patient's identifiers and date shifts
        // consistent across resource types; the context is not thread-safe, so calls must not run
        // in parallel.
        var deidentified = _service.DeIdentifyMessage(serialized, _sharedContext);
        if (deidentified.IsFailure)
        {
            // Throwing here aborts the resource instead of writing identifiable data unchanged.
            throw new InvalidOperationException(
                $"DeIdentificationService failed for resource of type " +
                $"'{resource.TypeName}': {deidentified.Error}");
        }

        return Parser.DeserializeResource(deidentified.Value!);
    }
}
