namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>
/// Categories of service-mode lifecycle and error events. <see cref="EventLogEventIds"/> maps each
/// to its event id, whose range gives its severity.
/// </summary>
public enum EventLogCategory
{
    /// <summary>The service started.</summary>
    ServiceStart,

    /// <summary>The service stopped.</summary>
    ServiceStop,

    /// <summary>The configuration file was loaded.</summary>
    ConfigLoaded,

    /// <summary>A source listener started.</summary>
    ListenerStarted,

    /// <summary>The health endpoint started listening.</summary>
    HealthEndpointStarted,

    /// <summary>The service shut down gracefully.</summary>
    GracefulShutdown,

    /// <summary>A source listener is reconnecting.</summary>
    ListenerReconnecting,

    /// <summary>The configuration parsed with warnings.</summary>
    ConfigParseWarning,

    /// <summary>The process uses much memory.</summary>
    HighMemory,

    /// <summary>A fleet sync attempt failed.</summary>
    FleetSyncFailure,

    /// <summary>A source listener failed.</summary>
    ListenerFailure,

    /// <summary>The configuration is invalid.</summary>
    ConfigInvalid,

    /// <summary>An exception was not handled.</summary>
    UnhandledException,

    /// <summary>The service failed to start.</summary>
    StartupFailure,

    /// <summary>An alert fired.</summary>
    AlertFired,

    /// <summary>Message volume left its expected band.</summary>
    VolumeAnomaly,

    /// <summary>An interface went down.</summary>
    InterfaceDown,

    /// <summary>An interface's error rate passed its threshold.</summary>
    ErrorRateExceeded,
}
