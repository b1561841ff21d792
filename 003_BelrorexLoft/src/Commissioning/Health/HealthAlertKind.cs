namespace Belrorex.Loft.Commissioning.Health;

/// <summary>Whether a health alert opens or recovers.</summary>
public enum HealthAlertKind
{
    /// <summary>
    /// Explicit values keep stored alert kinds stable if members are reordered.
    /// </summary>
    Opened = 0,
    Recovered = 1
}
