/*
 * Holds the accepted granularity codes and metric column names as constants, with exact ordinal
 * membership checks and mappings from a granularity code to an interval phrase and a truncation
 * unit.
 */
using System;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Supported time-bucket granularities.
/// </summary>
public static class Granularity
{
    public const string OneMinute = "1m";
    public const string FiveMinutes = "5m";
    public const string FifteenMinutes = "15m";
    public const string OneHour = "1h";
    public const string OneDay = "1d";

    public static readonly string[] All = new[]
    {
        OneMinute, FiveMinutes, FifteenMinutes, OneHour, OneDay
    };

    /// <summary>
    /// Matching is case-sensitive, so "1H" is rejected, and null matches no entry.
    /// </summary>
    public static bool IsValid(string value) => Array.Exists(All, g => string.Equals(g, value, StringComparison.Ordinal));

    /// <summary>
    /// Unrecognised codes fall back to "1 hour" rather than failing.
    /// </summary>
    public static string ToInterval(string granularity) => granularity switch
    {
        OneMinute => "1 minute",
        FiveMinutes => "5 minutes",
        FifteenMinutes => "15 minutes",
        OneHour => "1 hour",
        OneDay => "1 day",
        _ => "1 hour"
    };

    /// <summary>
    /// Only single-unit codes map to a unit name; "5m" and "15m" return null, as does any unknown
    /// code.
    /// </summary>
    public static string? ToDateTruncPrecision(string granularity) => granularity switch
    {
        OneMinute => "minute",
        OneHour => "hour",
        OneDay => "day",
        _ => null
    };
}

/// <summary>
/// Canonical metric column names used throughout queries.
/// </summary>
public static class MetricColumn
{
    public const string MessagesTotal = "messages_total";
    public const string MessagesPassed = "messages_passed";
    public const string MessagesFailed = "messages_failed";
    public const string MessagesWarned = "messages_warned";
    public const string AvgProcessingMs = "avg_processing_ms";

    public static readonly string[] All = new[]
    {
        MessagesTotal, MessagesPassed, MessagesFailed, MessagesWarned, AvgProcessingMs
    };

    /// <summary>
    /// Uses the same ordinal check as Granularity.IsValid, applied to the five column names.
    /// </summary>
    public static bool IsValid(string value) => Array.Exists(All, m => string.Equals(m, value, StringComparison.Ordinal));
}
