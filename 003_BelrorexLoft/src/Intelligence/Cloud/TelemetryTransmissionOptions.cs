namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>Where and how often de-identified telemetry batches are sent.</summary>
public sealed record TelemetryTransmissionOptions
{
    /// <summary>Aggregation endpoint the batches are POSTed to; blank switches transmission off.</summary>
    public string? EndpointUrl { get; init; }

    /// <summary>Bearer token sent with each batch; null sends none.</summary>
    public string? BearerToken { get; init; }

    /// <summary>Time between two transmission runs of <see cref="TelemetryTransmissionHostedService"/>.</summary>
    public TimeSpan TransmissionInterval { get; init; } = TimeSpan.FromHours(1);
}
