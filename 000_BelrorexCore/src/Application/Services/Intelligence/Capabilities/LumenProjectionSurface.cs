namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>A surface a capability is offered on.</summary>
public enum LumenProjectionSurface
{
    Application,
    Bridge,
    Cli,
    Mcp
}
