namespace Belrorex.Loft.Provenance;

/// <summary>
/// What a recorded filing-time change observation is *about*.
///
/// <para>All fields use ordinal string semantics: a host, an SNI name, a deployment envelope, a
/// native runtime version and an SBOM component id are all compared by code point, never by a
/// host's culture.</para>
/// </summary>
public sealed record ChangeSubject(string InterfaceId, ChangeSubjectKind Kind, string SubjectId)
{
    /// <summary>
    /// <see cref="InterfaceId"/> is the empty string for deployment-scoped subjects, not
    /// <c>null</c>.
    /// </summary>
    public const string NoInterface = "";

    /// <summary>
    /// Derived rather than parsed: the two facts are not independent, and storing the answer once
    /// is what keeps them from ever disagreeing.
    /// </summary>
    public ChangeScope Scope =>
        string.IsNullOrEmpty(InterfaceId) ? ChangeScope.Deployment : ChangeScope.Interface;

    /// <summary>Stable identity within one snapshot capture — the join key with the recorded version.</summary>
    public string Key => string.Join('|', InterfaceId ?? "", Kind.ToString(), SubjectId);
}

/// <summary>
/// One recorded fact: what a capture read about a subject, filed at capture time.
///
/// <para>A marker with no <see cref="PriorVersion"/> is a <i>baseline</i> — recorded control
/// matters as much as recorded change, because the absence of a first baseline is what otherwise
/// makes "nothing changed" indistinguishable from "we never looked".</para>
/// </summary>
public sealed record ChangeMarker
{
    /// <summary>
    /// An empty InterfaceId on this subject makes the marker deployment-scoped; see
    /// ChangeSubject.Scope.
    /// </summary>
    public required ChangeSubject Subject { get; init; }

    /// <summary>Which runtime the observation is about, carried per row.</summary>
    public required ChangeSide Side { get; init; }

    public required ChangeDetection Detection { get; init; }

    /// <summary>When the snapshot was taken, on our clock. Always UTC.</summary>
    public required DateTime ObservedAtUtc { get; init; }

    /// <summary>
    /// The previously recorded fact. <c>null</c> means this marker is the baseline for the
    /// subject: there is nothing earlier to have changed from.
    /// </summary>
    public VersionToken? PriorVersion { get; init; }

    public required VersionToken CurrentVersion { get; init; }

    /// <summary>
    /// Attribution drops markers for which this is true, because a first reading has no earlier
    /// fact to have changed from.
    /// </summary>
    public bool IsBaseline => PriorVersion is null;

    /// <summary>
    /// One line a human can act on.
    /// </summary>
    public string Describe()
    {
        if (!IsBaseline)
        {
            // PriorVersion is non-null on this branch because IsBaseline is false. Both versions
            // are shown so the reader sees the actual transition.
            return $"{Subject.Kind} {Subject.SubjectId} changed {PriorVersion!.Value} -> {CurrentVersion.Value} ({Side})";
        }
        // A baseline has only its current version to report, so it is described as a first
        // sighting rather than a change.
        return $"{Subject.Kind} {Subject.SubjectId} first seen at {CurrentVersion.Value} ({Side})";
    }
}

/// <summary>
/// A snapshot's reading of one subject, before the store compares it against the prior fact.
/// <see cref="ChangeMarker.PriorVersion"/> is deliberately absent: a single capture cannot know what
/// "before" was.
/// </summary>
public sealed record ChangeObservation(
    ChangeSubject Subject,
    ChangeSide Side,
    string RawVersion,
    ChangeDetection Detection,
    DateTime ObservedAtUtc);
