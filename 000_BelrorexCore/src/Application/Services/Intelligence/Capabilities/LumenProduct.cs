namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>The product that contributes a capability or playbook.</summary>
public enum LumenProduct
{
    Shared,
    Post,
    Flock,
    Loft,
    Migrate
}
