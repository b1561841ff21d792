/*
 * Defines the acceptance-tracking vocabulary: finding kinds, answer outcomes and recording
 * results. The store's methods cover a dispatch's life: recording it as pending under a budget,
 * resolving or recording its answer, expiring it after a deadline, and reading back hourly
 * buckets, reason counts and series census. The learner and evaluator turn bucket history into a
 * baseline, a finding and an alert. AcceptanceReasonCodes bounds reason codes to a small
 * vocabulary, so the stored reason counts do not grow with arbitrary partner text.
 */
namespace Belrorex.Loft.Acceptance;
public enum AcceptanceFindingKind{Healthy,Learning,NoTraffic,RejectionSpike,AcknowledgementAbsent,AcknowledgementSlow,IncompleteEvidence}
public enum AcceptanceOutcome{Accepted,AcceptedWithWarning,PartiallyAccepted,Errored,Rejected,Unclassified}
public interface IAcceptanceEvaluator{ AcceptanceFinding Evaluate(AcceptanceBaseline baseline,AcceptanceHourlyBucket evaluatedBucket,DateTime evaluatedHourUtc,string? topReasonCode=null); Alerts.LoftAlert ToAlert(AcceptanceFinding finding); }
public interface IAcceptanceBaselineLearner{ AcceptanceBaseline Learn(AcceptanceKey key,IReadOnlyList<AcceptanceHourlyBucket> history,DateTime evaluatedHourUtc); }
public interface IAcceptanceMetricsStore{
 Task<bool> RecordDispatchAsync(AcceptanceKey key,string correlationId,DateTime dispatchedAtUtc,int pendingBudget);
 Task<AcceptancePending?> ResolvePendingAsync(string interfaceId,string correlationId);
 Task<bool> RecordPendingAnswerAsync(string interfaceId,string standard,string correlationId,DateTime observedAtUtc,AcceptanceOutcome outcome,string reasonCode,CancellationToken ct=default);
 Task<AcceptanceRecordingResult> RecordAnswerObservationAsync(AcceptanceKey observedKey,string correlationId,string observationId,DateTime observedAtUtc,AcceptanceOutcome outcome,string reasonCode,CancellationToken ct=default);
 Task<bool> RecordAcceptanceAsync(AcceptanceKey key,DateTime dispatchHourUtc,AcceptanceOutcome outcome,string reasonCode,TimeSpan? latency);
 Task<int> ExpirePendingAsync(TimeSpan deadline,DateTime nowUtc,CancellationToken ct=default);
 Task<IReadOnlyList<AcceptanceHourlyBucket>> GetAcceptanceHourlyAsync(AcceptanceKey key,DateTime fromHourUtc);
 Task<IReadOnlyList<AcceptanceReasonCount>> GetAcceptanceReasonsAsync(AcceptanceKey key,DateTime fromHourUtc);
 Task<IReadOnlyList<AcceptanceLastSeen>> GetAcceptanceSeriesAsync(string? interfaceId=null);
 Task<long> GetPendingCountAsync();
 Task<AcceptanceSeriesCensus> GetAcceptanceCensusAsync(int seriesBudget);
}
public enum AcceptanceRecordingResult{Matched,Unmatched,Duplicate,Ambiguous,CapacityRejected,InvalidIdentity,NoMatch}
public interface IAcceptanceSweep{ Task<AcceptanceSweepResult> SweepAsync(DateTime evaluateHourUtc,DateTime nowUtc,string? interfaceId=null,CancellationToken ct=default); TimeSpan SettlingDelay{get;} }
public sealed class AcceptanceReasonCodes
{
 /// <summary>
 /// MaxLength equals the length of the longest fixed code, "XDS-PARTIALSUCCESS" (18 characters), so
 /// every accepted code fits within it.
 /// </summary>
 public const string Other="other"; public const string NoResponse="no-response"; public const int MaxLength=18;
 /// <summary>
 /// Matching is ordinal, but Normalize upper-cases before the lookup, so input casing does not
 /// matter.
 /// </summary>
 private static readonly HashSet<string> FixedCodes=new(StringComparer.Ordinal){"AA","AE","AR","CA","CE","CR","OO-FATAL","OO-ERROR","OO-WARNING","OO-INFORMATION","STATUS","VERIFY","XDS-SUCCESS","XDS-PARTIALSUCCESS","XDS-FAILURE","XDSREGISTRYERROR"};
 /// <summary>
 /// Returns one of three things: a recognised code in upper case, the lower-case NoResponse
 /// constant, or Other. Any input that fits no rule collapses to Other rather than being stored as
 /// given.
 /// </summary>
 public string Normalize(string raw)
 {
  // The 128-character limit is checked before trimming, so a short code padded past 128 characters
  // is still rejected.
  if(string.IsNullOrWhiteSpace(raw) || raw.Length>128)return Other;
  string code=raw.Trim().ToUpperInvariant();
  if(code.Length>MaxLength)return Other;
  if(code=="NO-RESPONSE")return NoResponse;
  if(FixedCodes.Contains(code))return code;
  // A length of 8 forces exactly three digits, and NumberStyles.None rejects signs and spaces. For
  // example, " http-404" becomes "HTTP-404", while "HTTP-099" and "HTTP-600" fall outside 100–599
  // and return Other.
  if(code.Length==8 && code.StartsWith("HTTP-",StringComparison.Ordinal) && int.TryParse(code.AsSpan(5),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int status) && status>=100 && status<=599)return code;
  // Accepts exactly three ASCII digits with no range check, so "ncpdp-900" becomes "NCPDP-900".
  if(code.Length==9 && code.StartsWith("NCPDP-",StringComparison.Ordinal) && code.AsSpan(6).ToArray().All(static c=>c>='0' && c<='9'))return code;
  // One response letter from A, E, P, R, M, W or X must follow these prefixes. For example,
  // "ak5-r" becomes "AK5-R", while "AK5-Z" returns Other.
  if(code.Length==5 && (code.StartsWith("IK5-",StringComparison.Ordinal) || code.StartsWith("AK5-",StringComparison.Ordinal) || code.StartsWith("AK9-",StringComparison.Ordinal)) && "AEPRMWX".Contains(code[4]))return code;
  if(code.Length==5 && code.StartsWith("TA1-",StringComparison.Ordinal) && "AER".Contains(code[4]))return code;
  return Other;
 }
 /// <summary>
 /// Produces codes that Normalize accepts unchanged: 404 gives "HTTP-404", while 99 gives Other.
 /// </summary>
 public string ForHttpStatus(int status)=>status is >=100 and <=599? "HTTP-"+status.ToString(System.Globalization.CultureInfo.InvariantCulture):Other;
}
