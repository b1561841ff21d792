using Belrorex.Core.Application.Interfaces.Subscription;

namespace Belrorex.Core.Application.Services.Subscription;

/// <summary>
/// <see cref="IBuildInfoProvider"/> from the configuration this assembly was compiled in.
/// </summary>
public sealed class BuildInfoProvider : IBuildInfoProvider
{
    /// <summary>The shared instance.</summary>
    public static BuildInfoProvider Default { get; } = new();

    /// <inheritdoc />
    public bool IsReleaseBuild()
    {
#if DEBUG
        return false;
#else
        return true;
#endif
    }
}
