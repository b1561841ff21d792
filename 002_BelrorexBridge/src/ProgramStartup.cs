/*
 * Runs once on the built WebApplication. It adds the request middleware in a fixed order, then the
 * /api route groups, the OpenAPI and feature routes and three SignalR hubs, and it returns the
 * same app so the call can be chained. Middleware added here runs before any endpoint it maps,
 * because in the minimal hosting model endpoints execute at the end of the pipeline.
 */
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Endpoints;
using Belrorex.Bridge.Hubs;
using Belrorex.Bridge.Api;
using Belrorex.Bridge.Configuration;
using Belrorex.Bridge.Decisions;
using Belrorex.Bridge.Features.AiAgent;
using Belrorex.Bridge.Services;

namespace Belrorex.Bridge;

/// <summary>
/// Maps the Bridge's route groups and hubs and applies the middleware <c>Program.Main</c> configures.
/// Relative route groups are mounted under <c>/api</c>; the feature and OpenAPI routes map their own
/// paths.
/// </summary>
public static class ProgramStartup
{
    /// <summary>Applies the middleware, then maps every route group and hub.</summary>
    public static WebApplication MapBridgeEndpoints(this WebApplication app)
    {
        // CORS (the default policy), then sign-in, the tenant's claims, role and entitlement, then authorization.
        app.UseCors();
        // Authentication comes before the tenant, RBAC, audit and subscription steps, so
        // HttpContext.User is already set when they run. Moving any of them above this line would
        // leave them with an anonymous user.
        app.UseAuthentication();
        app.UseTenantContext();
        app.UseMiddleware<RbacMiddleware>();
        app.UseMiddleware<AuditMiddleware>();
        app.UseSubscriptionRefresh();
        // Authorization is added last, so endpoint policies are checked only after every step
        // above has run.
        app.UseAuthorization();

        // Every Map call on this group gets the /api prefix. Metadata or filters added to the
        // group would apply to all of these route groups at once.
        var api = app.MapGroup("/api");
        // The order of these calls does not set route precedence, because matching is by template.
        // Two groups that map the same method and path would give an ambiguous-match error when
        // that route is requested.
        api.MapAuthEndpoints(); api.MapBillingEndpoints(); api.MapTelemetryEndpoints(); api.MapToolUsageEndpoints();
        api.MapMcpEndpoints(); api.MapSsoEndpoints(); api.MapObservabilityEndpoints();
        api.MapValidateEndpoints(); api.MapDiffEndpoints(); api.MapDeidentifyEndpoints();
        api.MapClinicalChecksEndpoints(); api.MapLookupEndpoints(); api.MapHl7CatalogEndpoints(); api.MapHl7SchemaEndpoints();
        api.MapCatalogEndpoints(); api.MapArtifactEndpoints(); api.MapVendorProfileEndpoints(); api.MapVendorAnalysisEndpoints();
        api.MapCapabilityEndpoints(); api.MapLockSessionEndpoints(); api.MapRecipeEndpoints(); api.MapRunEndpoints();
        api.MapDataPackageEndpoints(); api.MapScopeEndpoints(); api.MapConformEndpoints(); api.MapConformApplicabilityEndpoints();
        api.MapConformProjectEndpoints(); api.MapConformHandoffEndpoints(); api.MapFlockEndpoints(); api.MapMigrateEndpoints();
        api.MapLoftExportEndpoints(); api.MapAnalyticsEndpoints();
        api.MapComplianceEndpoints(); api.MapTraceEndpoints();
        api.MapLoftNetworkIntelligenceEndpoints(); api.MapIntelligenceEndpoints(); api.MapHealingEndpoints();
        api.MapLoftCommissionDriftEndpoints(); api.MapLoftRecognitionEndpoints(); api.MapAiTriageEndpoints();
        api.MapInvestigationLocalBindingEndpoints(); api.MapAiChatEndpoints();
        api.MapAiChatStreamEndpoints(); api.MapAiAgentEndpoints(); api.MapAiAgentStreamEndpoints(); api.MapAiAgentRunEndpoints();
        api.MapLumenCapabilityEndpoints(); api.MapLumenPlaybookEndpoints(); api.MapLumenJourneyEndpoints(); api.MapLumenTopologyEndpoints();
        api.MapOnDeviceModelsEndpoints(); api.MapOnDeviceModelPullStreamEndpoints();
        api.MapAdminEndpoints(); api.MapAuditEndpoints(); api.MapGenerateEndpoints();
        api.MapLoftEndpoints(); api.MapLoftSilencesEndpoints(); api.MapLoftRulesEndpoints(); api.MapLoftPartnersEndpoints();
        api.MapLoftPartnerEndpoints(); api.MapLoftSourcesEndpoints(); api.MapLoftDashboardEndpoints();
        api.MapLoftDashboardAnalyticsEndpoints(); api.MapLoftIntelligenceEndpoints(); api.MapAiNarrationEndpoints();
        api.MapAiHealthEndpoints(); api.MapAiCapabilityProbeEndpoints(); api.MapLumenAdminEndpoints(); api.MapFleetEndpoints();
        // This is mapped on app rather than on the group, so its routes sit outside /api.
        app.MapBridgeOpenApi();

        app.MapFeatureEndpoints();

        // Hub paths are absolute and outside /api. Their negotiate and connection requests still
        // pass through the middleware above.
        app.MapHub<LoftHub>("/hubs/loft");
        app.MapHub<LoftDashboardHub>("/hubs/loft-dashboard");
        app.MapHub<LoftIntelligenceHub>("/hubs/loft-intelligence");
        return app;
    }
}
