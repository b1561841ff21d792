namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// Chooses the discovered channels a multi-channel Mirth source polls. An entry matches a channel
/// by id or by name, ignoring case. With no include entries every channel is included; an exclude
/// entry removes a channel even when it is included.
/// </summary>
public sealed class MirthChannelFilter
{
    private readonly HashSet<string> _include;
    private readonly HashSet<string> _exclude;

    private MirthChannelFilter(HashSet<string> include, HashSet<string> exclude)
    {
        _include = include;
        _exclude = exclude;
    }

    /// <summary>Builds a filter from the <c>channel_include</c> and <c>channel_exclude</c> lists.</summary>
    public static MirthChannelFilter From(IEnumerable<string>? include, IEnumerable<string>? exclude) =>
        new(ToSet(include), ToSet(exclude));

    /// <summary>The channels this filter lets through, in their original order.</summary>
    public IEnumerable<MirthChannel> Apply(IEnumerable<MirthChannel> channels) =>
        channels.Where(c => (_include.Count == 0 || Matches(_include, c)) && !Matches(_exclude, c));

    private static bool Matches(HashSet<string> entries, MirthChannel channel) =>
        entries.Contains(channel.Id) || entries.Contains(channel.Name);

    private static HashSet<string> ToSet(IEnumerable<string>? entries) =>
        new((entries ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()),
            StringComparer.OrdinalIgnoreCase);
}
