namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>
/// How an admitted capability runs (beside the user, in the background, or bounded in time), or why
/// it does not run now (deferred until a condition clears, or refused).
/// </summary>
public enum LumenAdmissionBand
{
    Cooperative,
    Background,
    Bounded,
    Deferred,
    Refused
}

/// <summary>The wire tokens of <see cref="LumenAdmissionBand"/>.</summary>
public static class LumenAdmissionBandMapping
{
    /// <summary>cooperative | background | bounded | deferred | refused.</summary>
    public static string ToWireToken(this LumenAdmissionBand band) => band switch
    {
        LumenAdmissionBand.Cooperative => "cooperative",
        LumenAdmissionBand.Background => "background",
        LumenAdmissionBand.Bounded => "bounded",
        LumenAdmissionBand.Deferred => "deferred",
        _ => "refused",
    };
}
