namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Reads ONLY a commission's own recorded package context for its
/// capability-claims or package-context check, from the commission itself and
/// never fetched from a package or a vendor service. A host with no readable
/// package context reports it not observable rather than fetching one.
/// </summary>
public interface IDriftPackageContextReader
{
    /// <summary>
    /// Data is read from the commission record only; nothing is fetched from outside.
    /// </summary>
    PackageContextObservation Read(LoftCommission commission);
}
