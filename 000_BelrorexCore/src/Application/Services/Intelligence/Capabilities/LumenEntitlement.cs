namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>The plan a capability needs.</summary>
public enum LumenEntitlement
{
    Standard,
    ProductPaid,
    PlatformEnterprise
}
