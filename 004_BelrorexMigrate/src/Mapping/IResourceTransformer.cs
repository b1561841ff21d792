using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Mapping;

/// <summary>
/// Implemented by every per-resource mapping layer. Takes one normalised
/// <see cref="ResourceRow"/> from the reader seam and returns the equivalent FHIR R4
/// resource — or a Validation failure the checkpoint will quarantine.
/// </summary>
/// <remarks>
/// <para>
/// Each transformer binds to exactly one extract view via <see cref="SourceView"/>. The
/// migration pipeline walks <see cref="IResourceTransformer{TFhirResource}.SourceView"/>,
/// calls the reader with that view name, hands each row to <see cref="Transform"/>, and
/// persists the FHIR JSON returned. The transformer never sees the reader interface, the
/// pipeline never sees provider-specific schemas.
/// </para>
/// <para>
/// Row values come through as boxed CLR types (set by the reader): <see cref="string"/>,
/// <see cref="int"/>, <see cref="long"/>, <see cref="decimal"/>, <see cref="DateTime"/>,
/// <see cref="bool"/>; <see langword="null"/> denotes an absent column value. SQL NULL
/// surfaces as <see cref="DBNull.Value"/> — transformers must coerce via
/// <see cref="ResourceRow.Get{T}"/> rather than relying on type-check casts.
/// </para>
/// </remarks>
public interface IResourceTransformer<TFhirResource> where TFhirResource : global::Hl7.Fhir.Model.Resource
{
    /// <summary>
    /// The source view name this transformer consumes. The transformer
    /// enumerates exactly one view; multi-view consumers are not part of the
    /// connector contract.
    /// </summary>
    string SourceView { get; }

    /// <summary>
    /// The incremental watermark semantic this transformer's source view supports.
    /// The default is <see cref="SourceWatermark.Undeclared"/> for any transformer
    /// that has not opted in.
    /// </summary>
    SourceWatermark Watermark => SourceWatermark.Undeclared;

    /// <summary>
    /// Transform one extract row. Returns
    /// <see cref="Result{TValue}.Failure(Belrorex.Core.Error)"/> with
    /// <see cref="ErrorCategory.Validation"/> when the row is unmappable or breaks an
    /// FHIR R4 constraint; the pipeline quarantines the row and moves on.
    /// </summary>
    Result<TFhirResource> Transform(ResourceRow row);
}
