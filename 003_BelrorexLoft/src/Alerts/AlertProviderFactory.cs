/*
 * Turns an AlertChannelSpec into a concrete alert provider by matching Type case-insensitively and
 * checking that the fields that kind needs are present. A kind with missing fields, an unknown
 * kind, and "console" all return null rather than throwing, so callers must handle a null result.
 * Each HTTP-based provider gets a new client from the supplied factory, and the factory is called
 * only for the branch that matches.
 */
using Belrorex.Loft.Collection;

namespace Belrorex.Loft.Alerts;

public static class AlertProviderFactory
{
    public static IAlertProvider? Create(AlertChannelSpec spec, Func<HttpClient> httpClientFactory, ICanonicalIdentityResolver? identityResolver = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(httpClientFactory);

        // Arms are tried in order, and a failed guard falls through to the final null. For
        // pagerduty, RoutingKey takes precedence over Url. The observability kinds also need an
        // identity resolver, and sendgrid passes RoutingKey to its sender. For example, Type
        // "SMTP" with SmtpHost and From set but an empty To list matches no arm and returns null.
        return spec.Type.ToLowerInvariant() switch
        {
            "console" => null,
            "file" when !string.IsNullOrWhiteSpace(spec.FilePath)
                => new FileAlertProvider(spec.FilePath),
            "webhook" when !string.IsNullOrWhiteSpace(spec.Url)
                => new WebhookAlertProvider(httpClientFactory(), spec.Url),
            "slack" when !string.IsNullOrWhiteSpace(spec.Url)
                => new SlackAlertProvider(httpClientFactory(), spec.Url),
            "teams" when !string.IsNullOrWhiteSpace(spec.Url)
                => new TeamsAlertProvider(httpClientFactory(), spec.Url),
            "pagerduty" when !string.IsNullOrWhiteSpace(spec.RoutingKey ?? spec.Url)
                => new PagerDutyAlertProvider(httpClientFactory(), spec.RoutingKey ?? spec.Url!),
            "otel" or "observability" or "platform" when !string.IsNullOrWhiteSpace(spec.Url) && identityResolver is not null
                => new ExternalObservabilityAlertProvider(httpClientFactory(), spec.Url, identityResolver, spec.ApiKeyHeader, spec.RoutingKey),
            "sendgrid" when !string.IsNullOrWhiteSpace(spec.RoutingKey) && !string.IsNullOrWhiteSpace(spec.From)
                 && spec.To is { Count: > 0 }
                => new EmailAlertProvider(new SendGridEmailSender(httpClientFactory(), spec.RoutingKey), spec.From, spec.To),
            "smtp" or "email" or "smtp_email" when !string.IsNullOrWhiteSpace(spec.SmtpHost) && !string.IsNullOrWhiteSpace(spec.From)
                && spec.To is { Count: > 0 }
                => new SmtpEmailAlertProvider(new SmtpEmailOptions
                {
                    Host = spec.SmtpHost,
                    Port = spec.SmtpPort,
                    From = spec.From,
                    To = spec.To,
                    Username = spec.Username,
                    Password = spec.Password,
                    UseTls = spec.UseTls
                }),
            _ => null
        };
    }
}
