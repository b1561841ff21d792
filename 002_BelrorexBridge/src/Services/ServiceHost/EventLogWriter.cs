using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Belrorex.Bridge.Services.ServiceHost
{
    /// <summary>
    /// Event Log event IDs for Belrorex services.
    /// Ranges: 1000-1999 (info), 2000-2999 (warnings), 3000-3999 (errors), 4000-4999 (alerts).
    /// </summary>
    public static class EventLogEventIds
    {
        /// <summary>
        /// Callers derive log level and entry type from these numeric ranges, so a new category
        /// must go into the range for its severity. Unmapped categories fall back to 1000 and are
        /// treated as Information.
        /// </summary>
        public static int GetEventId(EventLogCategory category) => category switch
        {
            // Information (1000-1999)
            EventLogCategory.ServiceStart => 1000,
            EventLogCategory.ServiceStop => 1001,
            EventLogCategory.ConfigLoaded => 1002,
            EventLogCategory.ListenerStarted => 1003,
            EventLogCategory.HealthEndpointStarted => 1004,
            EventLogCategory.GracefulShutdown => 1005,

            // Warning (2000-2999)
            EventLogCategory.ListenerReconnecting => 2000,
            EventLogCategory.ConfigParseWarning => 2001,
            EventLogCategory.HighMemory => 2002,
            EventLogCategory.FleetSyncFailure => 2003,

            // Error (3000-3999)
            EventLogCategory.ListenerFailure => 3000,
            EventLogCategory.ConfigInvalid => 3001,
            EventLogCategory.UnhandledException => 3002,
            EventLogCategory.StartupFailure => 3003,

            // Alert (4000-4999)
            EventLogCategory.AlertFired => 4000,
            EventLogCategory.VolumeAnomaly => 4001,
            EventLogCategory.InterfaceDown => 4002,
            EventLogCategory.ErrorRateExceeded => 4003,

            _ => 1000
        };
    }

    /// <summary>
    /// Writes lifecycle and error events to the Windows Event Log (Application log).
    /// On other platforms, it writes them to the cross-platform logger.
    /// </summary>
    public class EventLogWriter
    {
        private const string EventSource = "BelrorexLoft";
        private const string EventLog = "Application";

        private readonly ILogger<EventLogWriter> _logger;

        public EventLogWriter(ILogger<EventLogWriter> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Logs a lifecycle or error event.
        /// On Windows, writes to the Application Event Log with source BelrorexLoft.
        /// On non-Windows platforms, writes to the structured logger.
        /// </summary>
        public void WriteEvent(EventLogCategory category, string message, string? details = null)
        {
            var eventId = EventLogEventIds.GetEventId(category);
            // Details go on a new line. A null value leaves the message unchanged.
            var fullMessage = details != null ? $"{message}\n{details}" : message;

            // This check also satisfies the platform analyzer for the windows-only method below.
            if (OperatingSystem.IsWindows())
            {
                WriteToWindowsEventLog(eventId, category, fullMessage);
            }
            else
            {
                var logLevel = GetLogLevel(category);
                // The EventId name carries the category name, so events stay searchable without
                // the number.
                _logger.Log(logLevel, new EventId(eventId, category.ToString()), fullMessage);
            }
        }

        private static LogLevel GetLogLevel(EventLogCategory category)
        {
            var eventId = EventLogEventIds.GetEventId(category);
            // Arms are tested top-down, so the highest threshold must come first; otherwise 4000
            // would match >= 2000.
            return eventId switch
            {
                >= 4000 => LogLevel.Critical,
                >= 3000 => LogLevel.Error,
                >= 2000 => LogLevel.Warning,
                _ => LogLevel.Information
            };
        }

        [SupportedOSPlatform("windows")]
        private static void WriteToWindowsEventLog(int eventId, EventLogCategory category, string message)
        {
            try
            {
                // Checking for and creating the source needs elevated rights. Any failure here or
                // in WriteEntry is swallowed, so WriteEvent never throws to its caller.
                if (!System.Diagnostics.EventLog.SourceExists(EventSource))
                {
                    System.Diagnostics.EventLog.CreateEventSource(EventSource, EventLog);
                }

                // EventLogEntryType has no critical level, so alerts map to Warning. Warning
                // categories (2000-2999) are written as Information on Windows.
                var entryType = eventId switch
                {
                    >= 4000 => EventLogEntryType.Warning,
                    >= 3000 => EventLogEntryType.Error,
                    _ => EventLogEntryType.Information
                };

                System.Diagnostics.EventLog.WriteEntry(EventSource, message, entryType, eventId);
            }
            catch
            {
                // Silently fail if we don't have the rights to create the source or write the entry.
            }
        }
    }
}
