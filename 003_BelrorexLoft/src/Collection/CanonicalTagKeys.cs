namespace Belrorex.Loft.Collection;

/// <summary>
/// The closed set of metadata dimensions every observation, metric, log,
/// trace, and event must carry where the value is known, and the policy for
/// each.
/// </summary>
/// <remarks>
/// <para>Three things about each entry are contractual rather than incidental.
/// </para>
/// <para><b>The key is the queryable name.</b> The same bare key is attached
/// to <c>loft.collector.lag</c>, <c>loft.collector.events</c>,
/// <c>loft.collector.flush.duration</c>, and every log record and trace span
/// that bounded operation produces, so metrics, logs, and traces join on one
/// dimension rather than on three renderings of the same fact. OpenTelemetry
/// semantic conventions are consulted for the key spelling; the only
/// deliberate departure is <c>service_version</c>, because
/// backend-normalising exporters may rewrite the dotted <c>service.version</c>
/// resource attribute into an underscored label. Both names answer the same
/// question.</para>
/// <para><b>The cardinality class is not decoration.</b> An unbounded
/// dimension joined into a series identity is the single highest-impact
/// change this layer can make, because hosted backends charge per active
/// series rather than per sample: one metric already emitted and graphed, with
/// a per-message, per-orderer, or per-listener code attached, is a billing
/// decision migration has to reverse after the explosion is visible on the
/// invoice.</para>
/// <para><b>The PHI policy is fail-closed.</b> A tag that was never reviewed
/// does not hold: the name is refused outright, and so is anything shaped
/// like content. A hostname, a cleaned MLLP endpoint, and a transport status
/// do not identify a person and stay tag-eligible; an event count does,
/// because a count arrives with the partner or interface that emitted it and
/// becomes identifying at that join. Adding a dimension to this set is a
/// security review, not a naming convention, so an unknown <i>name</i> is a
/// hard refusal rather than a pass-through, while an unknown <i>dimension</i>
/// on an individual tag set is not invented here.</para>
/// </remarks>
public static class CanonicalTagKeys
{
    /// <summary>The deployment environment: production, sandbox, staging, dev.</summary>
    public const string Environment = "env";

    /// <summary>The short logical component id, for example ListenerService.</summary>
    public const string Service = "service";

    /// <summary>
    /// The release version of the running service, so a change can be
    /// correlated to a deploy without opening a console. Spelled
    /// <c>service_version</c> rather than OpenTelemetry's <c>service.version</c>
    /// because at least one exporter that aggregates into Prometheus-shaped
    /// storage rewrites dotted resource attributes into underscored labels, so
    /// both spellings converge on this one and the spelling this layer emits
    /// agrees with the one a backend will store.
    /// </summary>
    public const string ServiceVersion = "service_version";

    /// <summary>The host on which the service or job ran.</summary>
    public const string Host = "host";

    /// <summary>The cleaned interface id: one remote endpoint and its direction.</summary>
    public const string Interface = "interface";

    /// <summary>The cleaned partner id: the external company or team.</summary>
    public const string Partner = "partner";

    /// <summary>The MSP tenant or group boundary. Bounded by the number of tenants.</summary>
    public const string Group = "group";

    /// <summary>The observability signal itself: health, transport, logs, or support.</summary>
    public const string Signal = "signal";

    /// <summary>All canonical keys, in a stable documentation order.</summary>
    public static readonly IReadOnlyList<CanonicalTagKey> All =
    [
        new(Environment, TagCardinalityClass.Fixed, 8, true,
            "Separates a production incident from a staging one before anything else is asked."),
        new(Service, TagCardinalityClass.Bounded, 50, true,
            "Names the moving part: the engine, the listener, the poller."),
        new(ServiceVersion, TagCardinalityClass.Churning, 40, true,
            "Answers 'did this start at the deploy' without a human reading a changelog."),
        new(Host, TagCardinalityClass.Bounded, 200, true,
            "Answers 'is it this box' and joins a host metric to an interface event."),
        new(Interface, TagCardinalityClass.Bounded, 500, true,
            "The unit Loft bills, alerts, and reports on. Every signal must resolve to one or declare it has none."),
        new(Partner, TagCardinalityClass.Bounded, 200, true,
            "Separates 'our side' from 'theirs' in one dimension instead of a naming convention."),
        new(Group, TagCardinalityClass.Bounded, 50, false,
            "The MSP tenant boundary. Derived from the interface, so it splits no series."),
        new(Signal, TagCardinalityClass.Fixed, 8, true,
            "Which plane observed this, so a gap in one plane is not read as health in another."),
    ];

    /// <summary>Field names this deployment must never tag, regardless of their value.</summary>
    /// <remarks>
    /// These identify a person, a message, or a secret, and a tag set has no
    /// business carrying any of them, however short the value. Listed by name
    /// rather than relying on the value scanner, so a <c>patient_id=7731</c>
    /// that does not happen to look like free text is still refused.
    /// </remarks>
    public static readonly IReadOnlySet<string> RefusedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "patient", "patient_id", "mrn", "medical_record_number",
        "account", "account_number", "visit", "visit_number", "ssn", "dob", "birth_date",
        "name", "patient_name", "address", "phone", "email",
        "member_id", "subscriber_id", "npi", "dea", "provider_id",
        "message_id", "message_control_id", "control_id", "placer_order_number",
        "filler_order_number", "order_number", "accession", "accession_number",
        "specimen_id", "encounter_id", "episode_id", "correlation_value", "trace_value",
        "path", "file_path", "url", "endpoint_url", "connection_string",
        "query", "token", "api_key", "password", "secret", "credential", "authorization",
        "message", "content", "body", "payload", "note", "comment", "diagnosis", "medication",
    };

    /// <summary>
    /// This must stay declared after All, because static fields initialise in textual order. Moved
    /// above it, it would read All as null and fail type initialisation. ToDictionary throws on a
    /// duplicate key, and under the case-insensitive comparer two entries differing only in case
    /// are duplicates, so such an entry fails the first use of this class. None of the canonical
    /// keys appears in RefusedKeys. The validator checks the refused set first, so a key listed in
    /// both would always be refused.
    /// </summary>
    private static readonly Dictionary<string, CanonicalTagKey> ByKey =
        All.ToDictionary(k => k.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns the declared policy for a key, or <c>null</c> if the key is not canonical.</summary>
    /// <param name="key">The tag key to look up; matched case-insensitively.</param>
    /// <returns>The canonical key, or <c>null</c>.</returns>
    public static CanonicalTagKey? Find(string key) =>
        string.IsNullOrWhiteSpace(key)
            ? null
            : ByKey.GetValueOrDefault(key.Trim());

    /// <summary>Whether a key is one this layer permits, matched case-insensitively.</summary>
    /// <param name="key">The tag key to check.</param>
    /// <returns><c>true</c> when the key is declared in the closed set.</returns>
    public static bool IsCanonical(string key) => Find(key) is not null;

    /// <summary>Whether a key names a field this deployment must never tag.</summary>
    /// <param name="key">The tag key to check.</param>
    /// <returns><c>true</c> when the key is in the refused set.</returns>
    public static bool IsRefused(string key) =>
        !string.IsNullOrWhiteSpace(key) && RefusedKeys.Contains(key.Trim());
}
