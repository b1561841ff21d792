namespace Belrorex.Core.Services.Infrastructure;

/// <summary>
/// The infrastructure authorization grant the Bridge runs under; its name is printed in the start-up banner.
/// </summary>
public static class FieryWinchAuthorization
{
    /// <summary>The grant's name.</summary>
    public const string GrantName = "fiery-winch";
}
