using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>The wire tokens of <see cref="ProbeGrade"/>: <c>native</c>, <c>prompted</c>, <c>unavailable</c>.</summary>
public static class ProbeGradeMapping
{
    /// <summary>The grade's wire token.</summary>
    public static string ToWireToken(this ProbeGrade grade) => grade switch
    {
        ProbeGrade.Native => "native",
        ProbeGrade.Prompted => "prompted",
        _ => "unavailable",
    };
}
