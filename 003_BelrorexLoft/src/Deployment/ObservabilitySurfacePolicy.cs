using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrorex.Loft.Deployment
{
    /// <summary>
    /// Decides, pane by pane, whether Loft renders it or leaves it to the platform the site
    /// already runs. Infrastructure panes yield while the deployment forwards. Healthcare
    /// panes NEVER do - no external operations platform is the system of record for patient
    /// content.
    ///
    /// Alerts are decided NOT here but by the caller: an external platform becomes one more
    /// alert destination Loft delivers to, never a switch that turns Loft's own alerting off.
    /// </summary>
    public sealed class ObservabilitySurfacePolicy : IObservabilitySurfacePolicy
    {
        private readonly IObservabilityProfileStore _store;

        public ObservabilitySurfacePolicy(IObservabilityProfileStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Read through the store on every access, so a profile change shows up on the next Decide
        /// without rebuilding the policy.
        /// </summary>
        public ObservabilityProfile Profile => _store.Current().Profile;

        public bool ForwardsInfrastructure => Profile == ObservabilityProfile.Forwarded;

        /// <summary>
        /// Order matters: unknown first, then Healthcare before the forwarding check, so a
        /// Healthcare pane stays Rendered even when the profile is Forwarded.
        /// </summary>
        public PaneSurfaceDecision Decide(string paneId)
        {
            var pane = ObservabilityPaneCatalog.Find(paneId);

            // Exhaustive rather than default-open: an id the catalog has never heard of
            // is NAMED so its caller can retire it, never rendered or suppressed on a guess.
            if (pane is null)
                return new PaneSurfaceDecision(paneId ?? string.Empty, PaneVisibility.Unknown,
                    "Not a pane this deployment declares. Add it to ObservabilityPaneCatalog before rendering it.");

            if (pane.Class == PaneClass.Healthcare)
                return new PaneSurfaceDecision(pane.Id, PaneVisibility.Rendered,
                    "Healthcare panes are never governed by the deployment profile - no external platform renders them.");

            // Any profile other than Forwarded keeps infrastructure panes local.
            if (!ForwardsInfrastructure)
                return new PaneSurfaceDecision(pane.Id, PaneVisibility.Rendered, "Rendered by Loft.");

            // The message lowercases the title, e.g. "Engine runtime" becomes "engine runtime", to
            // read inside the sentence.
            return new PaneSurfaceDecision(pane.Id, PaneVisibility.ForwardedElsewhere,
                $"Collected and forwarded to your observability platform under this deployment's canonical tags. " +
                $"Alerts from {pane.Title.ToLowerInvariant()} still reach you through Loft's own alert channels.");
        }

        /// <summary>
        /// One decision for every pane the catalog declares.
        /// </summary>
        public IReadOnlyList<PaneSurfaceDecision> DecideAll() =>
            ObservabilityPaneCatalog.All.Select(p => Decide(p.Id)).ToList();
    }
}
