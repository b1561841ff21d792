namespace Belrorex.Core.Application.Services.Intelligence.Agent.Runs;

/// <summary>Outcome of verifying the artifact an agent tool call produced.</summary>
public enum LumenRunVerificationStatus
{
    /// <summary>The artifact passed deterministic verification and reads back intact.</summary>
    Verified = 0,

    /// <summary>Same as <see cref="Verified"/>.</summary>
    Passed = Verified,

    /// <summary>The tool's own deterministic verification did not pass.</summary>
    Failed = 1,

    /// <summary>The result or its artifact could not be read back.</summary>
    Missing = 2
}
