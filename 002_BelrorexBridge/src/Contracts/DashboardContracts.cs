using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Contracts;

/// <summary>Server-side SLA dashboard report.</summary>
public record SlaReportResponse
{
    public Guid InterfaceId { get; init; }
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public double ActualUptimePercent { get; init; }
    public double ActualErrorRatePercent { get; init; }
    public double AvgMessagesPerHour { get; init; }
    public double AvgProcessingMs { get; init; }
    public bool OverallCompliant { get; init; }
    /// <summary>
    /// Only the number of breaches is exposed. The individual entries in r.Breaches are not sent to
    /// the dashboard.
    /// </summary>
    public int BreachCount { get; init; }

    public static SlaReportResponse MapFrom(SlaReport r) => new()
    {
        InterfaceId = r.InterfaceId,
        From = r.From,
        To = r.To,
        ActualUptimePercent = r.ActualUptimePercent,
        ActualErrorRatePercent = r.ActualErrorRatePercent,
        AvgMessagesPerHour = r.AvgMessagesPerHour,
        AvgProcessingMs = r.AvgProcessingMs,
        OverallCompliant = r.OverallCompliant,
        BreachCount = r.Breaches.Count,
    };
}

/// <summary>Configure a SAML 2.0 / OIDC IdP for enterprise SSO.</summary>
public record ConfigureSsoRequest
{
    /// <summary>"saml" or "oidc". Defaults to "saml".</summary>
    public string ProviderType { get; init; } = "saml";
    public string DisplayName { get; init; } = "";

    // SAML fields
    public string? MetadataUrl { get; init; }
    public string? MetadataXml { get; init; }

    // OIDC fields
    public string? ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public string? IssuerUrl { get; init; }

    /// <summary>
    /// Provisioning stays on unless the caller explicitly sends false.
    /// </summary>
    public bool JitProvisioning { get; init; } = true;
}

/// <summary>An SSO provider config, secrets redacted.</summary>
public record SsoProviderResponse
{
    public Guid Id { get; init; }
    public string ProviderType { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool Enabled { get; init; }
    public bool JitProvisioning { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Copies only non-secret fields. This type has no member for ClientSecret, MetadataUrl,
    /// MetadataXml, ClientId or IssuerUrl, so none of them can reach a response built here.
    /// </summary>
    public static SsoProviderResponse From(SsoProviderConfig c) => new()
    {
        Id = c.Id,
        ProviderType = c.ProviderType,
        DisplayName = c.DisplayName,
        Enabled = c.Enabled,
        JitProvisioning = c.JitProvisioning,
        CreatedAt = c.CreatedAt,
    };
}

/// <summary>Connect to an ERP (Flock) data source.</summary>
public record FlockConnectRequest
{
    public string Provider { get; init; } = "postgres";
    /// <summary>
    /// Callers must set this when constructing the object, and System.Text.Json rejects a body that
    /// omits it.
    /// </summary>
    public required string ConnectionString { get; init; }
}

/// <summary>Kick off a schema-discovery run.</summary>
public record FlockLearnRequest
{
    /// <summary>
    /// A body without this field gets 500. Zero or negative values are not rejected here.
    /// </summary>
    public int SampleSize { get; init; } = 500;
}

/// <summary>Generate synthetic test traffic in an ERP/DB format.</summary>
public record FlockGenerateRequest
{
    public int Count { get; init; } = 1000;

    /// <summary>Output format. Defaults to "sql".</summary>
    public string Format { get; init; } = "sql";

    /// <summary>Business profile name. Optional.</summary>
    public string? Profile { get; init; }

    /// <summary>Geographic focus. Optional.</summary>
    public string? GeographicFocus { get; init; }

    /// <summary>
    /// Nullable, so an omitted seed stays distinguishable from an explicit 0.
    /// </summary>
    public int? Seed { get; init; }

    /// <summary>Edge-case mix for testing system resilience. Optional.</summary>
    public string? EdgeCaseProfile { get; init; }
}
