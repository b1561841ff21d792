namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>The diagnosis codes (ICD-10) the engine knows.</summary>
public interface IDiagnosisDataSource
{
    /// <summary>Every known diagnosis code, in source order.</summary>
    Task<IReadOnlyList<DiagnosisCode>> GetDiagnosisCodesAsync();
}
