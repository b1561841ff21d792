namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>How a tool result was verified.</summary>
public enum LumenVerificationStatus
{
    /// <summary>Nothing was verified.</summary>
    Unverified = 0,

    /// <summary>The result passed deterministic verification.</summary>
    Verified = 1,

    /// <summary>Same as <see cref="Verified"/>.</summary>
    Passed = Verified,

    /// <summary>The result was checked for meaning only, not deterministically.</summary>
    SemanticallyVerified = 2
}
