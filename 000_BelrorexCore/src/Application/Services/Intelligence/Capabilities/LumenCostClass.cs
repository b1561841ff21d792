namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>What a capability costs to run.</summary>
public enum LumenCostClass
{
    Free,
    Low
}
