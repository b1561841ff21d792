using Microsoft.Extensions.Logging;
using Belrorex.Loft.Flow;
using Belrorex.Loft.Intelligence.Shape;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Detects shape drift of a partner's real traffic against what it has historically
/// sent for the same (interface, message type). Extraction and comparison only, no I/O
/// beyond the repository; learning rides the same UPSERT.
/// </summary>
public sealed class FieldDriftService : IFieldDriftService
{
    /// <summary>Upper bound on the containers that make up an order signature.</summary>
    private const int MaxOrderSignatureContainers = 40;

    /// <summary>Distinct containers a bucket may hold before observation is skipped.</summary>
    private const int MaxBucketContainers = 256;

    private readonly IFieldShapeRepository _repository;
    private readonly IMessageShapeExtractorRegistry _extractors;
    private readonly IMessageClassResolver _classResolver;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<FieldDriftService> _logger;
    private readonly CodeSystemRecognizer _codeSystems;
    private readonly FieldShapeLanes _lanes;
    private readonly ClinicalPathCriticality _criticality;

    public FieldDriftService(
        IFieldShapeRepository repository,
        ILogger<FieldDriftService> logger,
        IMessageShapeExtractorRegistry? extractors = null,
        IMessageClassResolver? classResolver = null,
        TimeProvider? timeProvider = null,
        CodeSystemRecognizer? codeSystems = null,
        FieldShapeLanes? lanes = null,
        ClinicalPathCriticality? criticality = null)
    {
        _repository = repository;
        _logger = logger;
        _extractors = extractors ?? MessageShapeExtractorRegistry.CreateDefault();
        _classResolver = classResolver ?? new MessageClassResolver();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _codeSystems = codeSystems ?? new CodeSystemRecognizer();
        _lanes = lanes ?? new FieldShapeLanes();
        _criticality = criticality ?? new ClinicalPathCriticality(_lanes);
    }

    public async Task<IReadOnlyList<FieldDrift>> ObserveAsync(
        string interfaceId,
        string? messageType,
        string standard,
        string content,
        IntelligenceConfiguration config,
        string? source = null,
        CancellationToken ct = default)
    {
        if (!config.FieldDriftEnabled || string.IsNullOrEmpty(messageType))
        {
            return Array.Empty<FieldDrift>();
        }

        var extractor = _extractors.For(standard);
        if (extractor == null)
        {
            return Array.Empty<FieldDrift>();
        }

        var shape = extractor.Extract(content);

        // A truncated extraction produces apparent structural drift that is not drift.
        // Skip entirely, drift and learning both.
        if (!shape.IsComplete)
        {
            _logger.LogWarning("Content-shape observation skipped: {Coverage}", shape.Coverage);
            return Array.Empty<FieldDrift>();
        }

        if (shape.IsEmpty)
        {
            return Array.Empty<FieldDrift>();
        }

        var bucketKey = BucketKey(standard, messageType);

        // The partner the message came from.
        var partner = _classResolver.ResolveSource(source);

        var (messageCount, learned) = await _repository.GetBucketAsync(interfaceId, bucketKey, ct);

        // Bucket capacity: distinct leaves and containers, learned and current together.
        var contentLeaves = learned.Select(s => s.FieldPath)
            .Where(p => !_lanes.IsReserved(p))
            .Concat(shape.Leaves.Select(l => l.Path))
            .Distinct(StringComparer.Ordinal)
            .Count();
        var contentContainers = learned.Where(s => s.Kind == 'C')
            .Select(s => _lanes.ContainerFromPath(s.FieldPath))
            .Concat(shape.Containers)
            .Distinct(StringComparer.Ordinal)
            .Count();

        // An over-cap bucket is neither compared nor learned, so it stops growing once the cap is
        // reached instead of enlarging every message after it.
        if (contentLeaves > config.FieldDriftMaxLeavesPerBucket || contentContainers > MaxBucketContainers)
        {
            _logger.LogWarning("Content-shape observation skipped: bucket capacity exceeded");
            return Array.Empty<FieldDrift>();
        }

        // Comparison waits for enough samples; learning always runs.
        var learnedEnough = messageCount >= config.FieldDriftMinSamples;

        // Compare reads the learned rows fetched before LearnAsync runs, so a message is never
        // judged against a table that already includes itself.
        var drifts = learnedEnough
            ? Compare(shape, learned, messageCount, messageType, standard, partner, config)
            : new List<FieldDrift>();

        // Learning runs even when comparison was skipped, which is how a new bucket reaches
        // FieldDriftMinSamples; with a minimum of 20, the 21st message is the first one compared.
        await LearnAsync(interfaceId, bucketKey, shape, learned, config, ct);

        // Population runs regardless of learnedEnough.
        if (config.PopulationTrackingEnabled)
        {
            drifts.AddRange(await ObservePopulationAsync(interfaceId, bucketKey, partner, shape, messageType, standard, config, ct));
        }

        if (drifts.Count > 0)
        {
            _logger.LogDebug(
                "Content-shape drift on {Interface}/{Standard}/{Type}: {Count}",
                interfaceId, standard, messageType, drifts.Count);
        }

        return drifts;
    }

    /// <summary>
    /// Classifies drift by kind: structural changes first, then per-leaf pattern, code-system
    /// and value checks.
    /// </summary>
    private List<FieldDrift> Compare(
        MessageShape shape,
        IReadOnlyList<FieldShapeEntry> learned,
        int messageCount,
        string messageType,
        string standard,
        string partner,
        IntelligenceConfiguration config)
    {
        var drifts = new List<FieldDrift>();
        var index = LearnedShapeIndex.Build(learned, standard, _lanes, ContainerOf);

        DetectStructural(drifts, shape, index, messageCount, messageType, standard, partner, config);
        DetectLeaves(drifts, shape, index, messageType, standard, partner, config);

        return drifts;
    }

    /// <summary>
    /// The three coarse classes: a container added, a familiar one gone, and a changed
    /// order of containers.
    /// </summary>
    private static void DetectStructural(
        List<FieldDrift> drifts,
        MessageShape shape,
        LearnedShapeIndex index,
        int messageCount,
        string messageType,
        string standard,
        string partner,
        IntelligenceConfiguration config)
    {
        if (index.LearnedContainers.Count == 0)
        {
            // Nothing learned to compare against, so nothing here is drift.
            return;
        }

        var currentContainerSet = new HashSet<string>(shape.Containers, StringComparer.Ordinal);

        foreach (var container in shape.Containers)
        {
            if (!index.LearnedContainers.ContainsKey(container))
            {
                drifts.Add(new FieldDrift
                {
                    FieldPath = container,
                    Kind = FieldDriftKind.ContainerAdded,
                    ExpectedPattern = JoinTokens(index.LearnedContainers.Keys),
                    ObservedPattern = container,
                    MessageType = messageType,
                    Standard = standard,
                    Source = partner
                });
            }
        }

        foreach (var (container, occurrences) in index.LearnedContainers)
        {
            if (currentContainerSet.Contains(container))
            {
                continue;
            }

            // The rate against all messages of the bucket.
            var rate = messageCount == 0 ? 0 : (double)occurrences / messageCount;

            if (rate < config.ContainerPresenceThreshold)
            {
                continue;
            }

            drifts.Add(new FieldDrift
            {
                FieldPath = container,
                Kind = FieldDriftKind.ContainerMissing,
                ExpectedPattern = $"present in {rate:P0} of {messageCount} messages",
                ObservedPattern = "absent",
                MessageType = messageType,
                Standard = standard,
                Source = partner
            });
        }

        // Order is only reported when membership is unchanged, so an added or missing
        // container is not reported a second time as a reorder.
        if (index.LearnedOrders.Count == 0)
        {
            return;
        }

        // The signature is built by the same OrderSignature as in LearnAsync, so a current
        // signature and a learned one match only when both are truncated at the same 40
        // containers.
        var orderSignature = OrderSignature(shape.Containers);
        if (index.LearnedOrders.Contains(orderSignature))
        {
            return;
        }

        // Reorder needs the same container set in both directions: equal counts plus every current
        // container known. With learned A,B,C and current C,A,B this holds, and drift is raised
        // only if "C>A>B" was never learned.
        var membershipUnchanged = currentContainerSet.Count == index.LearnedContainers.Count
            && currentContainerSet.All(index.LearnedContainers.ContainsKey);
        if (!membershipUnchanged)
        {
            return;
        }

        drifts.Add(new FieldDrift
        {
            FieldPath = "$order",
            Kind = FieldDriftKind.ContainerReordered,
            ExpectedPattern = JoinTokens(index.LearnedOrders),
            ObservedPattern = orderSignature,
            MessageType = messageType,
            Standard = standard,
            Source = partner
        });
    }

    private void DetectLeaves(
        List<FieldDrift> drifts,
        MessageShape shape,
        LearnedShapeIndex index,
        string messageType,
        string standard,
        string partner,
        IntelligenceConfiguration config)
    {
        var newFields = new HashSet<string>(StringComparer.Ordinal);
        var emitted = new HashSet<string>(StringComparer.Ordinal);

        foreach (var leaf in shape.Leaves)
        {
            DetectCodeSystem(drifts, leaf, index, emitted, messageType, standard, partner);

            var learnedPatterns = index.PatternsByLeaf.GetValueOrDefault(leaf.Path);

            // A new leaf is only reported when its container already carries learned
            // leaves - otherwise a brand-new container would light up every one of its
            // fields at once.
            if (learnedPatterns == null || learnedPatterns.Count == 0)
            {
                // A path that has learned values or code systems but no pattern entry is already
                // in LearnedLeaves, so it is not reported as new.
                if (!index.LearnedLeaves.Contains(leaf.Path)
                    && index.ContainersWithLeaves.Contains(ContainerOf(standard, leaf.Path))
                    && newFields.Add(leaf.Path))
                {
                    drifts.Add(new FieldDrift
                    {
                        FieldPath = leaf.Path,
                        Kind = FieldDriftKind.NewField,
                        ExpectedPattern = string.Empty,
                        ObservedPattern = leaf.NormalizedPattern,
                        MessageType = messageType,
                        Standard = standard,
                        Source = partner
                    });
                }

                continue;
            }

            var patternSet = learnedPatterns.Select(p => p.Token).ToHashSet(StringComparer.Ordinal);
            if (!patternSet.Contains(leaf.NormalizedPattern))
            {
                drifts.Add(new FieldDrift
                {
                    FieldPath = leaf.Path,
                    Kind = FieldDriftKind.PatternChange,
                    ExpectedPattern = JoinTokens(patternSet),
                    ObservedPattern = leaf.NormalizedPattern,
                    MessageType = messageType,
                    Standard = standard,
                    Source = partner
                });

                continue;
            }

            // Value-set checks ride on a present, pattern-conforming leaf, and only where
            // the learned value set is small and settled enough to be categorical.
            if (leaf.ExactValue == null || !IsCategorical(leaf.Path, index.ValuesByLeaf, config))
            {
                continue;
            }

            // The indexer cannot throw here, because IsCategorical returned true only after
            // TryGetValue found this path.
            var valueSet = index.ValuesByLeaf[leaf.Path].Select(v => v.Token).ToHashSet(StringComparer.Ordinal);
            if (!valueSet.Contains(leaf.ExactValue))
            {
                drifts.Add(new FieldDrift
                {
                    FieldPath = leaf.Path,
                    Kind = FieldDriftKind.NewValue,
                    ExpectedPattern = JoinTokens(valueSet),
                    ObservedPattern = leaf.ExactValue,
                    MessageType = messageType,
                    Standard = standard,
                    Source = partner
                });
            }
        }
    }

    /// <summary>
    /// Reports where a leaf's recognized code system differs from the single one learned for it.
    /// </summary>
    private void DetectCodeSystem(
        List<FieldDrift> drifts,
        ShapeLeaf leaf,
        LearnedShapeIndex index,
        HashSet<string> emitted,
        string messageType,
        string standard,
        string partner)
    {
        var observed = _codeSystems.Recognize(leaf.DeclaredCodeSystem, leaf.ExactValue);
        // An empty result means no code system was recognized, so nothing is compared and, in
        // LearnAsync, nothing is learned.
        if (observed == string.Empty)
        {
            return;
        }

        var learned = index.CodeSystemsByLeaf.GetValueOrDefault(leaf.Path);
        if (learned == null || learned.Count != 1)
        {
            // Nothing learned, or more than one learned code system: ambiguous, so not reported.
            return;
        }

        var expected = learned[0].Token;
        if (expected == observed)
        {
            return;
        }

        // emitted keeps a path that appears more than once in the message from raising the same
        // CodeSystemChange twice.
        if (!emitted.Add(leaf.Path))
        {
            return;
        }

        drifts.Add(new FieldDrift
        {
            FieldPath = leaf.Path,
            Kind = FieldDriftKind.CodeSystemChange,
            ExpectedPattern = expected,
            ObservedPattern = observed,
            MessageType = messageType,
            Standard = standard,
            Source = partner
        });
    }

    private async Task<IReadOnlyList<FieldDrift>> ObservePopulationAsync(
        string interfaceId,
        string bucketKey,
        string partner,
        MessageShape shape,
        string? messageType,
        string standard,
        IntelligenceConfiguration config,
        CancellationToken ct)
    {
        // Truncated to the hour so the unique index can make the add idempotent.
        var utcNow = _timeProvider.GetUtcNow().UtcDateTime;
        // Only the hour is kept; 14:37:12 UTC becomes 14:00:00 UTC, so every message in that hour
        // shares one window key.
        var window = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, 0, 0, DateTimeKind.Utc);

        // Compare first, then record. The reverse hands the comparison a table already
        // containing the message it is judging.
        var evidence = await _repository.GetPopulationEvidenceAsync(interfaceId, bucketKey, partner, window, ct);

        // Distinct matters because a repeated path in one message should count as one populated
        // message, not several.
        var presentPaths = shape.Leaves
            .Select(l => l.Path)
            .Where(p => !_lanes.IsReserved(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        await _repository.RecordPopulationAsync(
            interfaceId,
            bucketKey,
            partner,
            presentPaths,
            window,
            window.AddDays(-config.PopulationRetentionDays),
            ct);

        var drifts = new List<FieldDrift>();

        foreach (var entry in evidence)
        {
            if (entry.BaselineTotal < config.PopulationMinBaselineSamples)
            {
                continue;
            }

            if (entry.CurrentTotal < config.PopulationMinCurrentSamples)
            {
                continue;
            }

            // A seldom-populated field is not worth an alarm.
            if (entry.BaselineRate < config.PopulationBaselineRateFloor)
            {
                continue;
            }

            // A drop is reported when the current rate is at or below the baseline scaled by the
            // factor; with a baseline of 0.9 and factor 0.5, a current rate of 0.45 or less is
            // reported.
            if (entry.CurrentRate > entry.BaselineRate * config.PopulationDropFactor)
            {
                continue;
            }

            drifts.Add(new FieldDrift
            {
                FieldPath = entry.FieldPath,
                Kind = FieldDriftKind.PopulationDrop,
                ExpectedPattern = $"populated in {entry.BaselineRate:P0} of {entry.BaselineTotal} messages",
                ObservedPattern = $"populated in {entry.CurrentRate:P0} of {entry.CurrentTotal} messages",
                MessageType = messageType,
                Standard = standard,
                Source = partner
            });
        }

        return drifts;
    }

    /// <summary>Learns everything the message proved, in one UPSERT batch.</summary>
    private async Task LearnAsync(
        string interfaceId,
        string bucketKey,
        MessageShape shape,
        IReadOnlyList<FieldShapeEntry> learned,
        IntelligenceConfiguration config,
        CancellationToken ct)
    {
        // The capacity allows for pattern and value per leaf, one entry per container and the
        // single order entry; a code-system entry can go past it, which only makes the list grow.
        var observations = new List<(string FieldPath, char Kind, string Token)>(
            shape.Leaves.Count * 2 + shape.Containers.Count + 1);

        foreach (var leaf in shape.Leaves)
        {
            observations.Add((leaf.Path, 'P', leaf.NormalizedPattern));

            if (leaf.ExactValue != null)
            {
                observations.Add((leaf.Path, 'V', leaf.ExactValue));
            }

            var codeSystem = _codeSystems.Recognize(leaf.DeclaredCodeSystem, leaf.ExactValue);
            if (codeSystem != string.Empty)
            {
                observations.Add((leaf.Path, 'D', codeSystem));
            }
        }

        foreach (var container in shape.Containers)
        {
            // Containers are stored under their reserved lane path, which keeps them apart from
            // leaf paths; Build and the capacity check map them back with ContainerFromPath.
            observations.Add((_lanes.ContainerPath(container), 'C', "present"));
        }

        // One order entry is learned per message, so every order the partner has sent becomes an
        // accepted signature.
        observations.Add(("$order", 'O', OrderSignature(shape.Containers)));

        await _repository.LearnObservationsAsync(
            interfaceId, bucketKey, observations, config.FieldDriftMaxPatternsPerLeaf, ct);
    }

    /// <summary>
    /// A leaf is categorical only when its learned value set is both small and fully
    /// familiar: every value seen at least twice.
    /// </summary>
    private static bool IsCategorical(
        string fieldPath,
        Dictionary<string, List<FieldShapeEntry>> valuesByLeaf,
        IntelligenceConfiguration config)
    {
        if (!valuesByLeaf.TryGetValue(fieldPath, out var values) || values.Count == 0)
        {
            return false;
        }

        if (values.Count > config.FieldDriftMaxValuesPerLeaf)
        {
            return false;
        }

        // A value seen once means the set is still forming; with values {A:5, B:1} the leaf is not
        // categorical and no NewValue is raised.
        return values.All(v => v.OccurrenceCount >= 2);
    }

    /// <summary>
    /// The container path for a leaf: the segment name where the standard has no criticality
    /// catalogue, otherwise everything before the last dot.
    /// </summary>
    private string ContainerOf(string standard, string path)
    {
        // Without a criticality catalogue the path is read as HL7 segment notation; otherwise the
        // container is everything before the last dot.
        if (_criticality.CatalogFor(standard) == null)
        {
            return Hl7FieldCriticality.ExtractSegmentName(path);
        }

        var lastDot = path.LastIndexOf('.');
        // A path with no dot, or with a dot only at position 0, is its own container.
        return lastDot > 0 ? path[..lastDot] : path;
    }

    private string BucketKey(string standard, string messageType)
    {
        var normalized = MessageClassResolver.NormalizeStandard(standard);

        // HL7v2 buckets on the message code, cut at the caret.
        if (normalized == "HL7V2")
        {
            var sep = messageType.IndexOf('^');

            // Only the code before the first caret is kept, so "ADT^A01" and "ADT^A08" share the
            // "ADT" bucket; these keys have no standard prefix, unlike other standards.
            return sep < 0 ? messageType : messageType[..sep];
        }

        // Other standards are prefixed with the normalized standard, so message classes with the
        // same name under different standards never share a bucket.
        return $"{normalized}:{_classResolver.Resolve(standard, messageType)}";
    }

    private static string OrderSignature(IReadOnlyList<string> containers)
    {
        // Bounded to the first containers, so a message with very many containers cannot
        // produce an unbounded signature.
        return string.Join('>', containers.Take(MaxOrderSignatureContainers));
    }

    private static string JoinTokens(IEnumerable<string> tokens) =>
        string.Join('|', tokens.OrderBy(t => t, StringComparer.Ordinal).Take(5));

    /// <summary>
    /// The learned shape a message is compared against: its leaf paths and per-leaf
    /// pattern/value/code-system entries, plus the structural signatures (containers and
    /// order). The collections are populated at <see cref="Build"/> time and never
    /// mutated afterwards.
    /// </summary>
    private sealed class LearnedShapeIndex
    {
        public Dictionary<string, List<FieldShapeEntry>> PatternsByLeaf { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<FieldShapeEntry>> ValuesByLeaf { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<FieldShapeEntry>> CodeSystemsByLeaf { get; } = new(StringComparer.Ordinal);

        /// <summary>Every non-reserved leaf path learned for the bucket.</summary>
        public HashSet<string> LearnedLeaves { get; } = new(StringComparer.Ordinal);

        /// <summary>The containers that carry at least one learned leaf.</summary>
        public HashSet<string> ContainersWithLeaves { get; } = new(StringComparer.Ordinal);

        /// <summary>Learned container path to its occurrence count across every message of the bucket.</summary>
        public Dictionary<string, int> LearnedContainers { get; } = new(StringComparer.Ordinal);

        /// <summary>Distinct learned container signatures. A message whose own signature is any of these has not reordered.</summary>
        public HashSet<string> LearnedOrders { get; } = new(StringComparer.Ordinal);

        /// <summary>Builds the index in one pass over the learned entries.</summary>
        public static LearnedShapeIndex Build(
            IReadOnlyList<FieldShapeEntry> entries,
            string standard,
            FieldShapeLanes lanes,
            Func<string, string, string> containerOf)
        {
            var index = new LearnedShapeIndex();

            foreach (var entry in entries)
            {
                switch (entry.Kind)
                {
                    case 'C':
                        // The stored path is a reserved container path, so it is mapped back to
                        // the bare container name; the comparison in DetectStructural looks
                        // containers up by the name the extractor emits.
                        index.LearnedContainers[lanes.ContainerFromPath(entry.FieldPath)] = entry.OccurrenceCount;
                        break;
                    case 'O':
                        index.LearnedOrders.Add(entry.Token);
                        break;
                    case 'S':
                        // 'S' entries are skipped so they never land in the leaf maps; without
                        // this case they would fall to the default branch and be indexed as
                        // patterns.
                        break;
                    default:
                        // Reserved paths (container presence, order and the like) share the entry
                        // table with real leaves; letting them through would count them as leaves
                        // and make ContainersWithLeaves report phantom containers.
                        if (!lanes.IsReserved(entry.FieldPath))
                        {
                            index.LearnedLeaves.Add(entry.FieldPath);
                            index.ContainersWithLeaves.Add(containerOf(standard, entry.FieldPath));

                            // Any kind other than 'V' or 'D' is treated as a pattern entry, so a
                            // 'P' entry and any unrecognized leaf kind both end up in
                            // PatternsByLeaf.
                            var byLeaf = entry.Kind switch
                            {
                                'V' => index.ValuesByLeaf,
                                'D' => index.CodeSystemsByLeaf,
                                _ => index.PatternsByLeaf
                            };

                            if (!byLeaf.TryGetValue(entry.FieldPath, out var list))
                            {
                                byLeaf[entry.FieldPath] = list = [];
                            }

                            list.Add(entry);
                        }
                        break;
                }
            }

            return index;
        }
    }
}
