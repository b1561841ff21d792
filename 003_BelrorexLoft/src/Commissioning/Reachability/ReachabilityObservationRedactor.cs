/*
 * Bounds and redacts the text fields of one dependency reading before it is compared or stored.
 * Text over its limit is dropped, not cut. A limit code that is dropped or changed by redaction
 * becomes a withheld code. A signature that is dropped or changed is removed, and it is flagged as
 * withheld when the reading has no limit code.
 */
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

internal sealed class ReachabilityObservationRedactor
{
    internal const int MaximumDetailLength = 4096;
    internal const int MaximumSignatureLength = 1024;

    internal DependencyObservation Redact(DependencyObservation value, Func<string, string>? redactKnown = null)
    {
        static string? Bounded(string? text, int limit, Func<string, string>? sources)
        {
            return text is null ||
                text.Length > limit
                    ? null
                    : DriftValueRedactor.Redact(sources is null ? text : sources(text));
        }

        string? signature = Bounded(
            value.Signature,
            MaximumSignatureLength,
            redactKnown);
        // Any change, whether from length or redaction, counts as withheld. A null signature stays
        // null and is not withheld.
        bool withheld = signature != value.Signature;

        string? limitCode = Bounded(value.LimitCode, 128, redactKnown);
        if (limitCode != value.LimitCode)
        {
            limitCode = "LOFT_REACHABILITY_LIMIT_WITHHELD";
        }

        return value with
        {
            Detail = Bounded(
                value.Detail,
                MaximumDetailLength,
                redactKnown),
            Signature = withheld ? null : signature,
            LimitCode = limitCode ?? (withheld ? "LOFT_REACHABILITY_IDENTITY_WITHHELD" : null)
        };
    }
}
