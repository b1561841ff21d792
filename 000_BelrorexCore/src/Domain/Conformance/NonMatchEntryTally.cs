namespace Belrorex.Core.Domain.Conformance;

/// <summary>Why a capability entry's sample did not (fully) match its declared profile.</summary>
public enum NonMatchOutcome
{
    /// <summary>The server holds no instance of the type.</summary>
    NoInstances,

    /// <summary>A sampled instance does not claim the declared profile in <c>meta.profile</c>.</summary>
    ProfileNotClaimed,

    /// <summary>The search for instances failed.</summary>
    ReadFailed,

    /// <summary>The declared profile is in no installed IG, so nothing could be checked.</summary>
    ProfileUnknown,
}

/// <summary>A walk's <see cref="NonMatchOutcome"/> counts for one capability entry.</summary>
/// <param name="ResourceType">The entry's resource type.</param>
/// <param name="Profile">The entry's declared profile.</param>
/// <param name="Outcomes">How often each outcome occurred.</param>
public sealed record NonMatchEntryTally(string ResourceType, string Profile, IReadOnlyDictionary<NonMatchOutcome, int> Outcomes);
