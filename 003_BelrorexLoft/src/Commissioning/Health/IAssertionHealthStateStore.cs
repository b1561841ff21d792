namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Prior-pass truth for the health hysteresis. Lives beside — never
/// inside — Belrorex client state, and apart from the reachability and metadata
/// drift baselines: a prior-pass reading that was never written must stay
/// distinguishable from one that was written.
/// </summary>
public interface IAssertionHealthStateStore
{
    /// <summary>
    /// A missing key must stay distinguishable from a stored reading, so implementations must not
    /// fill absent assertions with defaults.
    /// </summary>
    IReadOnlyDictionary<string, AssertionHealthState> Load(string commissionId);

    void Save(string commissionId, IReadOnlyDictionary<string, AssertionHealthState> states);
}
