using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Classifies an interface's deviations against its locked contract: a breaking
/// change or a version candidate, with an error when nothing is locked.
///
/// <para>
/// <b>Locked contracts only.</b> This classifier never consults learned or
/// proposed contracts — those are still forming, and treating their noise as
/// drift is exactly the no-alert-before-approval trap.
/// </para>
/// </summary>
public interface IDriftClassifier
{
    /// <summary>
    /// Pass only a Locked contract; learned or proposed contracts would turn noise into alerts.
    /// </summary>
    DriftVerdict Classify(ClassifiedDeviation deviation, InterfaceContract lockedContract, DriftWindow window);
}
