namespace Belrorex.Core.Application.Services.DeIdentification;

/// <summary>Looks for protected health information left in text that should be free of it.</summary>
public interface IPhiDetector
{
    /// <summary>Scans <paramref name="text"/>; the result passes when nothing that looks like PHI is found.</summary>
    Task<Result<PhiValidationResult>> ValidatePhiRemovalAsync(string text);
}
