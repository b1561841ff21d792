/*
 * Holds one source entry from the YAML configuration, bound through YamlDotNet aliases, together
 * with the checks and helpers that turn its raw strings into usable values. Validate first
 * canonicalises the source type. It then runs the monitoring and alert-routing checks that every
 * type shares, and finally applies the required-field rules of the chosen type, collecting each
 * problem as a message instead of throwing. Duration, quiet-hours and host:port settings stay as
 * text on the object and are parsed on demand through SourceMonitoringParsing, so the getters and
 * the validator read them the same way. Validate writes back to Type and, for tcp_direct, to
 * Framing, so callers see the normalised spelling only after it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belrorex.Loft.Configuration;

/// <summary>
/// A single source definition in the YAML configuration.
/// </summary>
public class SourceDefinition
{
    [YamlDotNet.Serialization.YamlMember(Alias = "name")]
    public string Name { get; set; } = string.Empty;

    [YamlDotNet.Serialization.YamlMember(Alias = "type")]
    public string Type { get; set; } = string.Empty;

    [YamlDotNet.Serialization.YamlMember(Alias = "group")]
    public string? Group { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "path")]
    public string? Path { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "filter")]
    public string? Filter { get; set; }

    /// <summary>
    /// Defaults to empty rather than null; Validate requires it for folder_triad sources and for
    /// any source that declares alert_channels.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "interface_id")]
    public string InterfaceId { get; set; } = string.Empty;

    /// <summary>
    /// Shared by mllp, http and tcp_direct, where Validate requires a value from 1 to 65535; sftp
    /// reads SftpPort instead.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "port")]
    public int? Port { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "max_connections")]
    public int? MaxConnections { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "tls_cert")]
    public string? TlsCert { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "base_url")]
    public string? BaseUrl { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "channel_id")]
    public string? ChannelId { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "username")]
    public string? Username { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "password")]
    public string? Password { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "api_key")]
    public string? ApiKey { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "verify_tls")]
    public bool? VerifyTls { get; set; }

    /// <summary>
    /// Kept as text such as "30s" and parsed by GetPollInterval; Validate does not check it, so a
    /// malformed value quietly becomes the 30-second default.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "poll_interval")]
    public string? PollInterval { get; set; }

    /// <summary>
    /// Validate treats an empty list the same as null when deciding whether a multi-channel set was
    /// given.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "channel_include")]
    public List<string>? ChannelInclude { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "channel_exclude")]
    public List<string>? ChannelExclude { get; set; }

    /// <summary>
    /// Parsed by GetDiscoveryInterval with a five-minute fallback when missing or malformed;
    /// Validate does not check it.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "discovery_interval")]
    public string? DiscoveryInterval { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "auth")]
    public AuthConfiguration? Auth { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "max_concurrent")]
    public int? MaxConcurrent { get; set; }
    
    [YamlDotNet.Serialization.YamlMember(Alias = "connection_string")]
    public string? ConnectionString { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "provider")]
    public string? Provider { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "table")]
    public string? Table { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "content_column")]
    public string? ContentColumn { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "status_column")]
    public string? StatusColumn { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "processed_value")]
    public string? ProcessedValue { get; set; }
    
    [YamlDotNet.Serialization.YamlMember(Alias = "batch_size")]
    public int? BatchSize { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "inbound")]
    public string? Inbound { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "processing")]
    public string? Processing { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "archive")]
    public string? Archive { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "error")]
    public string? Error { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "file_filter")]
    public string? FileFilter { get; set; }

    // tcp_direct
    [YamlDotNet.Serialization.YamlMember(Alias = "framing")]
    public string? Framing { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "pre_shared_key")]
    public string? PreSharedKey { get; set; }

    /// <summary>
    /// Optional; when present, Validate rejects zero or negative values for tcp_direct.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "max_frame_bytes")]
    public int? MaxFrameBytes { get; set; }

    // smb_share
    [YamlDotNet.Serialization.YamlMember(Alias = "share_path")]
    public string? SharePath { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "smb_domain")]
    public string? SmbDomain { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "processed_subdir")]
    public string? ProcessedSubdir { get; set; }

    /// <summary>
    /// Range-checked only for sftp, where a present value must be positive.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "max_files_per_cycle")]
    public int? MaxFilesPerCycle { get; set; }

    // sftp — also reuses username/password, processed_subdir, file_filter, max_files_per_cycle
    [YamlDotNet.Serialization.YamlMember(Alias = "host")]
    public string? Host { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "sftp_port")]
    public int? SftpPort { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "remote_path")]
    public string? RemotePath { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "private_key_path")]
    public string? PrivateKeyPath { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "private_key_passphrase")]
    public string? PrivateKeyPassphrase { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "host_key_fingerprint")]
    public string? HostKeyFingerprint { get; set; }

    // ── Source monitoring ─────────────────────────────────────────────

    /// <summary>
    /// "strict" or "compatibility".
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "validation_mode")]
    public string? ValidationMode { get; set; }

    /// <summary>
    /// Source-level profile name (e.g. profiles/adt-a01.yaml).
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "profile")]
    public string? Profile { get; set; }

    /// <summary>
    /// Opt in to warning-level validation alerts on this source.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "alert_on_warnings")]
    public bool? AlertOnWarnings { get; set; }

    /// <summary>
    /// Duration text with an s, m or h suffix, read through GetSilenceThreshold; Validate reports a
    /// present value that does not parse.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "silence_threshold")]
    public string? SilenceThreshold { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "expect_first_message_within")]
    public string? ExpectFirstMessageWithin { get; set; }

    /// <summary>
    /// A UTC window written as "HH:mm-HH:mm" that may wrap past midnight; IsInQuietHours evaluates
    /// it against a given instant.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "quiet_hours")]
    public string? QuietHours { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "track_order_linkage")]
    public bool? TrackOrderLinkage { get; set; }

    // ── MPI identity-verification ─────────────────────────────────────

    /// <summary>
    /// Run per-message MRN identity verification against the configured MPI.
    /// Requires <c>mpi_endpoint</c>.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "verify_identity")]
    public bool? VerifyIdentity { get; set; }

    /// <summary>
    /// MPI endpoint as <c>host:port</c>, e.g. <c>127.0.0.1:2100</c>.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "mpi_endpoint")]
    public string? MpiEndpoint { get; set; }

    /// <summary>
    /// Per-request MPI deadline, same <c>s</c>/<c>m</c>/<c>h</c> suffix
    /// grammar as the other monitoring timeouts.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "mpi_timeout")]
    public string? MpiTimeout { get; set; }

    // ── alert routing ─────────────────────────────────────────────────
    //
    // A source that declares alert_channels gets exactly those channels
    // for its alerts instead of the service-global fan-out.

    /// <summary>
    /// Names of the <c>alerting.channels</c> entries that receive THIS
    /// source's alerts. Absent (the default) keeps the service-global
    /// fan-out.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "alert_channels")]
    public List<string>? AlertChannels { get; set; }

    /// <summary>
    /// Optional collection identity block.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "collection")]
    public CollectionIdentityDefinition? Collection { get; set; }

    /// <summary>
    /// Example: "2m" gives two minutes, while null, "" or "2x" give the 30-second fallback.
    /// </summary>
    public TimeSpan GetPollInterval() =>
        ParseDurationOrDefault(PollInterval, TimeSpan.FromSeconds(30));

    public TimeSpan GetDiscoveryInterval() =>
        ParseDurationOrDefault(DiscoveryInterval, TimeSpan.FromMinutes(5));

    /// <summary>
    /// Returns the silence threshold as a <see cref="TimeSpan"/>, or null
    /// when SilenceThreshold is unset / unparseable.
    /// </summary>
    public TimeSpan? GetSilenceThreshold() =>
        SourceMonitoringParsing.TryParseDuration(SilenceThreshold);

    /// <summary>
    /// Returns null when ExpectFirstMessageWithin is unset or malformed; unlike the poll interval,
    /// there is no default here.
    /// </summary>
    public TimeSpan? GetFirstMessageWindow() =>
        SourceMonitoringParsing.TryParseDuration(ExpectFirstMessageWithin);

    /// <summary>
    /// Returns the MPI per-request timeout as a <see cref="TimeSpan"/>, or
    /// null when MpiTimeout is unset / unparseable.
    /// </summary>
    public TimeSpan? GetMpiTimeout() =>
        SourceMonitoringParsing.TryParseDuration(MpiTimeout);

    /// <summary>
    /// Returns false when QuietHours is unset or malformed, so a bad window is treated as outside
    /// quiet hours.
    /// </summary>
    public bool IsInQuietHours(DateTimeOffset utcNow) =>
        SourceMonitoringParsing.IsInQuietHours(QuietHours, utcNow);

    /// <summary>
    /// Any string that TryParseDuration rejects, including a negative amount, yields the fallback.
    /// </summary>
    private static TimeSpan ParseDurationOrDefault(string? raw, TimeSpan fallback) =>
        SourceMonitoringParsing.TryParseDuration(raw) ?? fallback;

    // ── Validation ────────────────────────────────────────────────────

    /// <summary>
    /// Validates the source definition and returns error messages.
    /// Returns an empty list if valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Name))
            errors.Add("Source name is required");

        // A missing type stops validation at once, so neither the monitoring nor the alert-channel
        // checks run for such a source.
        if (string.IsNullOrWhiteSpace(Type))
        {
            errors.Add("Source type is required");
            return errors;
        }

        // Only hyphens are normalised, and the membership test below is case-sensitive, so
        // "mirth-api" passes while "MLLP" or "File_Watcher" are rejected.
        var normalized = Type.Replace('-', '_');
        var validTypes = new[] { "file_watcher", "mllp", "mirth_api", "http", "database", "database_poll", "folder_triad", "tcp_direct", "smb_share", "sftp" };
        // An unknown type also returns early, and its message lists the accepted spellings.
        if (!validTypes.Contains(normalized))
        {
            errors.Add($"Invalid source type '{Type}'. Valid types: {string.Join(", ", validTypes)}");
            return errors;
        }
        // Canonicalise so downstream factories see one shape regardless
        // of whether the user typed `mirth-api` or `mirth_api`.
        Type = normalized;

        // Runs before the per-type switch, so monitoring errors appear first in the returned list.
        ValidateMonitoringOptions(errors);

        switch (Type)
        {
            case "file_watcher":
                if (string.IsNullOrWhiteSpace(Path))
                    errors.Add("File watcher source requires 'path'");
                break;

            case "mllp":
                if (!Port.HasValue || Port.Value <= 0 || Port.Value > 65535)
                    errors.Add("MLLP source requires 'port' (1-65535)");
                break;

            case "mirth_api":
            {
                // Either channel_id (single-channel projection) or
                // channel_include / channel_exclude (multi-channel
                // discovery) must be set. Both at once is a config
                // mistake — explicit > implicit.
                if (string.IsNullOrWhiteSpace(BaseUrl))
                    errors.Add("Mirth API source requires 'base_url'");
                // Example: channel_id together with channel_include ["a"] gives the "pick one"
                // error, while channel_include [] with no channel_id gives the "requires either"
                // error, because an empty list does not count as a set.
                var hasSinglePin = !string.IsNullOrWhiteSpace(ChannelId);
                var hasMultiSet = (ChannelInclude is { Count: > 0 })
                    || (ChannelExclude is { Count: > 0 });
                if (!hasSinglePin && !hasMultiSet)
                    errors.Add("Mirth API source requires either 'channel_id' or 'channel_include'/'channel_exclude'");
                if (hasSinglePin && hasMultiSet)
                    errors.Add("Mirth API source cannot set both 'channel_id' and 'channel_include'/'channel_exclude' — pick one");
                break;
            }

            case "http":
                if (!Port.HasValue || Port.Value <= 0 || Port.Value > 65535)
                    errors.Add("HTTP source requires 'port' (1-65535)");
                break;

            // Both database spellings share the same three required fields.
            case "database":
            case "database_poll":
                if (string.IsNullOrWhiteSpace(ConnectionString))
                    errors.Add("Database source requires 'connection_string'");
                if (string.IsNullOrWhiteSpace(Table))
                    errors.Add("Database source requires 'table'");
                if (string.IsNullOrWhiteSpace(ContentColumn))
                    errors.Add("Database source requires 'content_column'");
                break;

            // Only inbound and interface_id are required here; the processing, archive and error
            // folders are left optional.
            case "folder_triad":
                if (string.IsNullOrWhiteSpace(Inbound))
                    errors.Add("Folder triad source requires 'inbound'");
                if (string.IsNullOrWhiteSpace(InterfaceId))
                    errors.Add("Folder triad source requires 'interface_id'");
                break;

            case "tcp_direct":
                if (!Port.HasValue || Port.Value <= 0 || Port.Value > 65535)
                    errors.Add("tcp_direct source requires 'port' (1-65535)");
                if (string.IsNullOrWhiteSpace(Framing))
                {
                    errors.Add("tcp_direct source requires 'framing' (mllp, length_prefix, or line_delimited)");
                }
                else
                {
                    // Hyphens and letter case are both normalised, so "Length-Prefix" becomes
                    // "length_prefix". The result is written back only when valid, so an invalid
                    // value keeps its original spelling in both the property and the message.
                    var normalizedFraming = Framing.Replace('-', '_').ToLowerInvariant();
                    var validFraming = new[] { "mllp", "length_prefix", "line_delimited" };
                    if (!validFraming.Contains(normalizedFraming))
                        errors.Add($"Invalid framing '{Framing}'. Valid framings: {string.Join(", ", validFraming)}");
                    else
                        Framing = normalizedFraming;
                }
                // Null means unset and is accepted; only a present value of zero or less is an
                // error.
                if (MaxFrameBytes.HasValue && MaxFrameBytes.Value <= 0)
                    errors.Add("tcp_direct source requires 'max_frame_bytes' to be positive when set");
                break;

            // For this type, username and password are all required; sftp is different and accepts
            // a private key in place of the password.
            case "smb_share":
                if (string.IsNullOrWhiteSpace(SharePath))
                    errors.Add("SMB share source requires 'share_path'");
                if (string.IsNullOrWhiteSpace(Username))
                    errors.Add("SMB share source requires 'username'");
                if (string.IsNullOrWhiteSpace(Password))
                    errors.Add("SMB share source requires 'password'");
                break;

            case "sftp":
                if (string.IsNullOrWhiteSpace(Host))
                    errors.Add("SFTP source requires 'host'");
                if (string.IsNullOrWhiteSpace(RemotePath))
                    errors.Add("SFTP source requires 'remote_path'");
                if (string.IsNullOrWhiteSpace(Username))
                    errors.Add("SFTP source requires 'username'");
                {
                    // Exactly one of password or private_key_path must be given, and blank strings
                    // count as absent.
                    var hasPassword = !string.IsNullOrWhiteSpace(Password);
                    var hasKey = !string.IsNullOrWhiteSpace(PrivateKeyPath);
                    if (!hasPassword && !hasKey)
                        errors.Add("SFTP source requires either 'password' or 'private_key_path'");
                    if (hasPassword && hasKey)
                        errors.Add("SFTP source cannot set both 'password' and 'private_key_path' — pick one");
                }
                // SftpPort is optional, but a present value must fall in 1-65535.
                if (SftpPort.HasValue && (SftpPort.Value <= 0 || SftpPort.Value > 65535))
                    errors.Add("SFTP source requires 'sftp_port' to be 1-65535 when set");
                if (MaxFilesPerCycle.HasValue && MaxFilesPerCycle.Value <= 0)
                    errors.Add("SFTP source requires 'max_files_per_cycle' to be positive when set");
                break;
        }

        return errors;
    }

    private void ValidateMonitoringOptions(List<string> errors)
    {
        // An unset validation_mode is allowed; otherwise "strict" or "compatibility" are accepted
        // in any letter case.
        if (!string.IsNullOrWhiteSpace(ValidationMode)
            && !string.Equals(ValidationMode, "strict", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ValidationMode, "compatibility", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Invalid validation_mode '{ValidationMode}'. Valid values: strict, compatibility");
        }

        // Parses through the same getter that callers use, so a value that passes here is read the
        // same way later.
        if (!string.IsNullOrWhiteSpace(SilenceThreshold))
        {
            var parsed = GetSilenceThreshold();
            if (parsed == null)
                errors.Add($"Invalid silence_threshold '{SilenceThreshold}'. Expected a duration like '15m', '30s', or '2h'");
        }

        if (!string.IsNullOrWhiteSpace(ExpectFirstMessageWithin))
        {
            var parsed = GetFirstMessageWindow();
            if (parsed == null)
                errors.Add($"Invalid expect_first_message_within '{ExpectFirstMessageWithin}'. Expected a duration like '10m', '30s', or '1h'");
        }

        if (!string.IsNullOrWhiteSpace(QuietHours)
            && !SourceMonitoringParsing.TryParseQuietHours(QuietHours, out _, out _))
        {
            errors.Add($"Invalid quiet_hours '{QuietHours}'. Expected a 24h UTC window like '22:00-06:00'");
        }

        // The endpoint is demanded only when verify_identity is explicitly true; an endpoint given
        // on its own is still format-checked below.
        if (VerifyIdentity == true && string.IsNullOrWhiteSpace(MpiEndpoint))
            errors.Add("verify_identity requires 'mpi_endpoint' (host:port of the MPI's QBP^Q23 listener)");

        if (!string.IsNullOrWhiteSpace(MpiEndpoint) && !IsHostPort(MpiEndpoint!))
            errors.Add($"Invalid mpi_endpoint '{MpiEndpoint}'. Expected 'host:port', e.g. '127.0.0.1:2100'");

        if (!string.IsNullOrWhiteSpace(MpiTimeout) && GetMpiTimeout() == null)
            errors.Add($"Invalid mpi_timeout '{MpiTimeout}'. Expected a duration like '3s', '10s', or '1m'");

        // Because the alert-channel checks run from here, they are also skipped when the type is
        // missing or invalid.
        ValidateAlertChannels(errors);
    }

    /// <summary>
    /// Validates the per-source <c>alert_channels</c> routing override.
    /// Absent key is not an error — it keeps the service-global fan-out.
    /// </summary>
    private void ValidateAlertChannels(List<string> errors)
    {
        if (AlertChannels == null)
            return;

        // An empty list, or one made only of blank names, is reported once and stops here, so the
        // blank-entry and interface_id checks below do not also run.
        if (AlertChannels.Count == 0 || AlertChannels.All(string.IsNullOrWhiteSpace))
        {
            errors.Add("alert_channels is declared but names no channel. Remove the key to keep the service-global fan-out, or name at least one alerting.channels entry");
            return;
        }

        // Reached only when at least one name is non-blank; for example, ["pager", ""] produces
        // this error.
        if (AlertChannels.Any(string.IsNullOrWhiteSpace))
        {
            errors.Add("alert_channels contains a blank entry — every entry must name an alerting.channels channel");
        }

        // Alert routing matches on the interface id the alert carries. A
        // routed source with no interface id could never be matched, so
        // refuse it here at config time.
        if (string.IsNullOrWhiteSpace(InterfaceId))
            errors.Add("alert_channels requires 'interface_id' — alert routing matches on the interface id the alert carries");
    }

    private static bool IsHostPort(string value)
    {
        var separatorIndex = value.LastIndexOf(':');
        if (separatorIndex <= 0 || separatorIndex == value.Length - 1)
            return false;

        // Both halves are trimmed, so "host : 80" is accepted, but a whitespace-only host or a
        // port outside 1-65535 is not.
        var host = value[..separatorIndex].Trim();
        return host.Length > 0
            && int.TryParse(value[(separatorIndex + 1)..].Trim(), out var port)
            && port > 0
            && port <= 65535;
    }
}

/// <summary>
/// Authentication configuration shared across source types.
/// </summary>
public class AuthConfiguration
{
    [YamlDotNet.Serialization.YamlMember(Alias = "type")]
    public string Type { get; set; } = string.Empty;

    [YamlDotNet.Serialization.YamlMember(Alias = "username")]
    public string? Username { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "password")]
    public string? Password { get; set; }
}

/// <summary>
/// Shared parsing rules for monitoring strings: durations with an h, m or s suffix, and UTC
/// "HH:mm-HH:mm" windows. Malformed input is reported as null or false.
/// </summary>
internal static class SourceMonitoringParsing
{
    public static TimeSpan? TryParseDuration(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Input is trimmed and lowercased, so " 15M " reads as 15 minutes. The last character
        // picks the unit, and the rest must be a non-negative invariant-culture number, so "1.5h"
        // is 90 minutes while "15", "m" and "-5s" all give null.
        var s = raw.Trim().ToLowerInvariant();
        var suffix = s[^1];
        if (suffix is not ('h' or 'm' or 's'))
            return null;

        if (!double.TryParse(s[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount < 0)
            return null;

        // The default arm stands for 'h', the only suffix left after the check above.
        return suffix switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            's' => TimeSpan.FromSeconds(amount),
            _ => TimeSpan.FromHours(amount)
        };
    }

    /// <summary>
    /// Splitting on '-' must give exactly two parts, so "22:00-06:00" parses but "22:00" and
    /// "1-2-3" do not.
    /// </summary>
    public static bool TryParseQuietHours(string? raw, out TimeSpan start, out TimeSpan end)
    {
        start = end = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var parts = raw.Split('-');
        return parts.Length == 2
            && TryParseHhMm(parts[0], out start)
            && TryParseHhMm(parts[1], out end);
    }

    public static bool IsInQuietHours(string? window, DateTimeOffset utcNow)
    {
        // A missing or malformed window counts as not quiet.
        if (!TryParseQuietHours(window, out var start, out var end))
            return false;

        // Only the UTC time of day is compared, so the date and the caller's offset play no part.
        var now = utcNow.UtcDateTime.TimeOfDay;
        // A same-day window excludes its end: for 09:00-17:00, 16:59 is quiet and 17:00 is not.
        // Equal start and end give an empty window that never matches.
        if (start <= end)
            return now >= start && now < end;

        // When start is after end, the window wraps past midnight: for 22:00-06:00, 23:30 and
        // 05:59 are quiet, but 12:00 is not.
        return now >= start || now < end;
    }

    private static bool TryParseHhMm(string raw, out TimeSpan value)
    {
        value = TimeSpan.Zero;

        // Requires exactly one colon, hours 0-23 and minutes 0-59, so "24:00" and "7" are
        // rejected, while "7:5" is accepted as 07:05.
        var parts = raw.Trim().Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var hours)
            || !int.TryParse(parts[1], out var minutes)
            || hours is < 0 or > 23
            || minutes is < 0 or > 59)
            return false;

        value = new TimeSpan(hours, minutes, 0);
        return true;
    }
}
