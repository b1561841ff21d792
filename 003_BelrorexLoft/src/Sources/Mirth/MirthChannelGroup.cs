using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Sources.Mirth;

using System.Collections.Generic;

/// <summary>
/// A named collection of Mirth channels. On Mirth 3.9+ these are
/// "Channel Groups"; earlier versions call them "Tags" but the API
/// shape we consume is identical, so this type normalises both.
/// </summary>
public record MirthChannelGroup
{
    /// <summary>
    /// Required, so an object initializer that leaves it out does not compile.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Required like Id. Unlike Description, it has no empty-string default to fall back on.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Free-text description. Mirth allows multi-line text; the
    /// formatter collapses newlines into a single space rather than
    /// passing them through, which would explode the inspector page.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// IDs of channels currently assigned to this group. Mirth's
    /// channel groups are additive — a channel may sit in multiple
    /// groups, and groups do not nest.
    /// </summary>
    public IReadOnlyList<string> ChannelIds { get; init; } = Array.Empty<string>();
}
