using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Generation;

/// <summary>Decides whether a run may leave the machine as a shared link.</summary>
public interface IShareProfileValidator
{
    /// <summary>The rules the manifest and its author's text break; none when it may be shared.</summary>
    ShareProfileResult Validate(GenerationRunManifest manifest, RunMeta? meta);
}
