namespace Belrorex.Loft.Sources.Mirth;

using System.Collections.Generic;

/// <summary>
/// Options for <see cref="MirthSourceConnector.SendAsync"/>.
/// Mirrors the semantics of Mirth's own dispatcher UI:
/// destinations are an explicit whitelist (or empty for all),
/// source-only mode skips even declared destinations, and
/// arbitrary string-map entries land in Mirth's sourceMap.
/// </summary>
public record MirthSendOptions
{
    /// <summary>
    /// Names of destination chains to dispatch to. Empty or null
    /// means "all destinations on this channel" — Mirth's default
    /// when no <c>destination_set</c> form field is submitted.
    /// Names (not metaDataIds) because that's what the Mirth
    /// dispatcher UI uses and what operators recognize.
    /// </summary>
    public IReadOnlyList<string>? Destinations { get; init; }

    /// <summary>
    /// When <c>true</c>, send to the channel's source filter/
    /// transformer only and skip every destination regardless of
    /// <see cref="Destinations"/>. Used for testing source-side
    /// script behaviour without firing downstream connectors.
    /// </summary>
    public bool SourceOnly { get; init; }

    /// <summary>
    /// Extra entries written into Mirth's per-message sourceMap.
    /// Accessible in channel scripts via
    /// <c>$scope.get('source', 'yourKey')</c>. Useful for testing
    /// branching on synthetic properties (filename, source path,
    /// SFTP host) without dragging actual file artifacts in.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceMap { get; init; }
}
