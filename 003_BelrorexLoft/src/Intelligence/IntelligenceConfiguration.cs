namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Tuning surface an installation consumes when wiring the intelligence
/// layer — the baseline window, sigma threshold, AI throttle, fingerprint
/// auto-close cadence, and the minimum severity that's allowed to page a
/// human.
///
/// This is the contract the gateway / API hosts; concrete wiring (DI
/// registration, hosted-service startup, configuration providers) lives
/// in the api-host release.
/// This type itself deliberately doesn't depend on
/// <c>Belrorex.Core.Configuration.ILoader</c> or any belrorex-side
/// configuration discovery — that wiring belongs in the api-host where
/// every other service's <c>*Configuration</c> class lives.
/// </summary>
public record IntelligenceConfiguration
{
    /// <summary>
    /// Master kill switch. When false, the host wires the intelligence
    /// detectors as no-ops and the API returns empty lists — lets local
    /// development stand the gateway up without the WAL → intelligence
    /// dependency. Defaults to <c>true</c>.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Sigma multiplier surviving outliers must exceed. Default is
    /// <c>3.0</c> (3σ) — the standard reading of "statistically improbable".
    /// Lower it on noisy systems where 3σ misses real signal; raise it on
    /// quiet systems where 3σ is too eager.
    /// </summary>
    public double SigmaThreshold { get; init; } = 3.0;

    /// <summary>
    /// How many days of historical data seed the baseline model. Shorter
    /// windows track recent behaviour but spike false positives on the
    /// day after a deploy. Longer windows are stable but slow to detect
    /// emerging changes.
    /// </summary>
    public int BaselineWindowDays { get; init; } = 7;

    /// <summary>
    /// Duration after the first observation of a fingerprint at which it
    /// auto-closes from <see cref="Triage">Triage</see> to
    /// <see cref="Closed">Closed</see>. Humans can manually
    /// close earlier.
    /// </summary>
    public TimeSpan FingerprintAutoCloseAfter { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Ceiling on outbound AI calls per hour the host can issue. Kept
    /// tight by default for cost safety — paired with the dedup window
    /// in <see cref="AlertDeduplicator"/> this gives a hard upper bound
    /// on LLM spend per installation.
    /// </summary>
    public int MaxAiCallsPerHour { get; init; } = 10;

    /// <summary>
    /// Minimum severity for an alert to surface to humans. Below this
    /// the deviation is logged via the fingerprint trail but doesn't
    /// drive UI / paging.
    /// </summary>
    public DeviationSeverity MinAlertSeverity { get; init; }

    /// <summary>
    /// Master kill-switch for field drift detection specifically.
    /// New field sets appearing or disappearing under the assigned repository
    /// independently gated by this — a deployment over-fingerprinting drift
    /// events can silence drift without disabling the rest of the
    /// intelligence layer.
    /// </summary>
    public bool FieldDriftEnabled { get; init; } = true;

    /// <summary>
    /// Minimum baseline samples per <c>(path, fieldset)</c> before
    /// drift can be evaluated at that path. Same shape as the anomaly
    /// detector's hour-of-week density gate — defends against
    /// over-eager population after a single sample.
    /// </summary>
    public int FieldDriftMinSamples { get; init; } = 2;

    /// <summary>
    /// Soft cap on the number of per-value patterns the drift analyzer
    /// retains per leaf. Above this, the analyzer stops adding new
    /// distinct-value patterns and continues only merging into existing
    /// frequency counters — backstop against unbounded timestamp /
    /// request-ID leaf growth.
    /// </summary>
    public int FieldDriftMaxPatternsPerLeaf { get; init; } = 8;

    /// <summary>
    /// Soft cap on the number of distinct observed string values the
    /// analyzer retains per leaf. Well above any plausible enum
    /// cardinality; below it the analyzer drops the leaf from any
    /// <see cref="WalField.Kind.String"/> → value-checked transition
    /// (the leaf is treated as unbounded and contributes nothing to
    /// the signature — silent at compare time).
    /// </summary>
    public int FieldDriftMaxValuesPerLeaf { get; init; } = 6;

    /// <summary>
    /// Defensive cap on the total number of leaves the analyzer drills
    /// into per body. A pathological / fuzzed body could otherwise
    /// blow up memory before any signature dedup. Generous against any
    /// real payload in mailer / API / WAL telemetry.
    /// </summary>
    public int FieldDriftMaxLeavesPerBucket { get; init; } = 512;

    /// <summary>
    /// Fraction of the baseline's per-value buckets that must appear
    /// at least once in the current event-set for the Container
    /// emitter to fire. Presence-only — loss is tracked via
    /// <see cref="FieldDriftChange.FlooringBucketDropped"/> events.
    /// 0.9 (90%) is the default — quorum semantics: above 90%, the
    /// spectator's dropped bucket probably lives with someone else;
    /// below, something genuinely flooring.
    /// </summary>
    public double ContainerPresenceThreshold { get; init; } = 0.9;

    /// <summary>
    /// Master kill-switch for population daily-snapshot tracking.
    /// When false, <see cref="Loft.Intelligence.Population.PopulationWorker"/>
    /// still ticks but no-ops on every cycle. Use when a deployment
    /// doesn't want the daily aggregation work or the
    /// <c>population_intelligence</c> table footprint.
    /// </summary>
    public bool PopulationTrackingEnabled { get; init; } = true;

    /// <summary>
    /// Per-pid minimum baseline samples before level-shift and sudden-drop
    /// alerts can fire. Defends against over-eager population noise while
    /// a freshly-onboarded pid only has a handful of days of history. 7
    /// meets a weekday window minimum but misses per-weekday / weekend
    /// shifts from a single bad day; 50 covers ~7 weeks and stabilises
    /// the seasonality picture.
    /// </summary>
    public int PopulationMinBaselineSamples { get; init; } = 50;

    /// <summary>
    /// Minimum events observed today before the level-shift / sudden-drop
    /// detectors run against a pid. Partial-day snapshots early in the
    /// day can spoof a "level drop" — gating on current-sample size
    /// matches the fingerprint analyzer's not-enough-evidence
    /// discipline. Default <c>20</c> admits anything but the genuinely
    /// quiet pids.
    /// </summary>
    public int PopulationMinCurrentSamples { get; init; } = 20;

    /// <summary>
    /// Rate floor for the level-shift detector: all-zero baselines with
    /// a sigma floor of zero would otherwise make a tiny rise look
    /// infinitely significant. Strictly positive skips the all-zero
    /// case (a new pid); the sensitive end (0.1–0.3) catches any
    /// material return-to-life, the relaxed end (1.0–2.0) waits for
    /// non-trivial activity before evaluating.
    /// </summary>
    public double PopulationBaselineRateFloor { get; init; } = 0.8;

    /// <summary>
    /// Fraction of baseline rate that today's count must fall below to
    /// trigger a sudden-drop alert. Same scope as
    /// <see cref="PopulationMinCurrentSamples"/> — partial-day floors
    /// look like drops. 0.5 fires on a 50% drop, saturating by event
    /// return; the relaxed end (0.7–0.9) only catches substantial
    /// near-silence.
    /// </summary>
    public double PopulationDropFactor { get; init; } = 0.5;

    /// <summary>
    /// How many days of snapshot history to retain. The aggregation
    /// loop prunes anything older than this on every save (snapshot
    /// table + detector-state DB). Default 30 days.
    /// </summary>
    public int PopulationRetentionDays { get; init; } = 30;

    /// <summary>
    /// Projects to the <see cref="BaselineOptions"/> the per-repo
    /// baseline builder consumes — same sigma threshold and window as
    /// the configuration surface, seasonality always enabled because
    /// the per-project model is hour-of-week bucketed.
    /// </summary>
    public BaselineOptions ToBaselineOptions() => new()
    {
        WindowDays = BaselineWindowDays,
        SigmaThreshold = SigmaThreshold,
        EnableSeasonality = true,
        MinimumDataPoints = 168
    };
}
