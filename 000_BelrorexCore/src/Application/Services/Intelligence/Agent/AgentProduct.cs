namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>The product whose tools an agent run uses.</summary>
public enum AgentProduct
{
    Post,
    Flock,
    Loft,
    Migrate
}
