namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// How far content travels to reach an AI provider, nearest first: the same machine, a private
/// network, or the public internet. The order is used to compare a provider with the egress ceiling.
/// </summary>
public enum NetworkLocus
{
    Loopback = 0,
    Private = 1,
    Public = 2
}
