using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// The wire tokens of <see cref="NetworkLocus"/> (<c>loopback</c>, <c>private</c>, <c>public</c>), one set
/// for a provider's locus and the egress ceiling so the two can be compared.
/// </summary>
public static class NetworkLocusMapping
{
    /// <summary>The locus's wire token.</summary>
    public static string ToWireToken(NetworkLocus locus) => locus switch
    {
        NetworkLocus.Loopback => "loopback",
        NetworkLocus.Private => "private",
        _ => "public",
    };
}
