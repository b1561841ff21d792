using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>
/// The share rules: a shared run must name what it generates, stay within what one call may
/// generate, carry the clock that makes it replay the same, and its title and description must
/// hold nothing that looks like PHI.
/// </summary>
public sealed class ShareProfileValidator : IShareProfileValidator
{
    private readonly IPhiDetector _phi;

    public ShareProfileValidator(IPhiDetector phi) => _phi = phi;

    public ShareProfileResult Validate(GenerationRunManifest manifest, RunMeta? meta)
    {
        var violations = new List<ShareViolation>();
        if (string.IsNullOrWhiteSpace(manifest.Standard) || string.IsNullOrWhiteSpace(manifest.MessageType))
            violations.Add(new ShareViolation("SHARE-TARGET", "the manifest must name its standard and message type"));

        if (manifest.Count < 1 || manifest.Count > GenerationEngine.MaxCount)
            violations.Add(new ShareViolation("SHARE-COUNT", $"count must be between 1 and {GenerationEngine.MaxCount}; got {manifest.Count}"));

        if (manifest.AsOf is null)
            violations.Add(new ShareViolation("SHARE-CLOCK", "the manifest has no asOf clock, so a replay would not reproduce its dates"));

        foreach (var (name, text) in new[] { ("title", meta?.Title), ("description", meta?.Description) })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var scan = _phi.ValidatePhiRemovalAsync(text).GetAwaiter().GetResult();
            if (scan.IsSuccess && !scan.Value.PassedValidation)
            {
                violations.Add(new ShareViolation("SHARE-PHI",
                    $"the {name} looks like it holds PHI ({string.Join(", ", scan.Value.RemainingPhiItems.Select(i => i.Type).Distinct())})"));
            }
        }

        return new ShareProfileResult { Violations = violations };
    }
}
