namespace Belrorex.Core.Application.Interfaces.Subscription;

/// <summary>
/// Tells release builds from development builds; development-only preferences (such as a local
/// <c>dev_tier</c>) are honoured only outside release builds.
/// </summary>
public interface IBuildInfoProvider
{
    /// <summary>True for a build compiled in the Release configuration.</summary>
    bool IsReleaseBuild();
}
