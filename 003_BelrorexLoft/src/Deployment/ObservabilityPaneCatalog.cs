using System;
using System.Collections.Generic;
using System.Linq;
using Belrorex.Loft.Collection;

namespace Belrorex.Loft.Deployment
{
    /// <summary>
    /// The panes Loft declares, kept in one place instead of repeating ids across the
    /// dashboard and the alert templates, where a typo would silently render a blank panel.
    /// </summary>
    public static class ObservabilityPaneCatalog
    {
        /// <summary>
        /// These strings are the pane ids; Find matches them case-insensitively after trimming, so
        /// two ids differing only by case or edge spaces would collide.
        /// </summary>
        public const string HostResource = "host-resource";
        public const string EngineRuntime = "engine-runtime";
        public const string DependencyReachability = "dependency-reachability";
        public const string TelemetryCorrelation = "telemetry-correlation";
        public const string InterfaceFlow = "interface-flow";
        public const string ContentShape = "content-shape";

        /// <summary>
        /// Order here is the order DecideAll reports decisions in. Every entry is marked
        /// ContainsPhi: true, so no pane here is assumed free of patient data.
        /// </summary>
        public static readonly IReadOnlyList<ObservabilityPane> All = new[]
        {
            new ObservabilityPane(HostResource, "Host resource", PaneClass.Infrastructure, ObservationOrigin.HostMetric, ContainsPhi: true),
            new ObservabilityPane(EngineRuntime, "Engine runtime", PaneClass.Infrastructure, ObservationOrigin.HostMetric, ContainsPhi: true),
            new ObservabilityPane(DependencyReachability, "Dependency reachability", PaneClass.Infrastructure, ObservationOrigin.EndpointCheck, ContainsPhi: true),
            new ObservabilityPane(TelemetryCorrelation, "Telemetry correlation", PaneClass.Infrastructure, ObservationOrigin.LogRecord, ContainsPhi: true),
            new ObservabilityPane(InterfaceFlow, "Interface flow", PaneClass.Healthcare, ObservationOrigin.InterfaceEvent, ContainsPhi: true),
            new ObservabilityPane(ContentShape, "Content shape", PaneClass.Healthcare, ObservationOrigin.InterfaceEvent, ContainsPhi: true),
        };

        /// <summary>
        /// ToDictionary throws on a duplicate id under this comparer, so a repeated or
        /// case-only-different id fails at type initialization instead of shadowing a pane.
        /// </summary>
        private static readonly Dictionary<string, ObservabilityPane> ById = All.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>Null for a blank id and for ANY id the catalog has never declared.</summary>
        public static ObservabilityPane Find(string id) =>
            !string.IsNullOrWhiteSpace(id) ? ById.GetValueOrDefault(id.Trim()) : null;

        /// <summary>
        /// Healthcare panes are left out on purpose: only Infrastructure panes are subject to the
        /// deployment profile.
        /// </summary>
        public static IEnumerable<ObservabilityPane> Governed => All.Where(p => p.Class == PaneClass.Infrastructure);
    }
}
