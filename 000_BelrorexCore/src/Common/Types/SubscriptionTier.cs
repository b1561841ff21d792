namespace Belrorex.Core.Common.Types;

/// <summary>
/// The subscription tiers a user or workspace can hold. Free is the default (zero) value.
/// </summary>
public enum SubscriptionTier
{
    /// <summary>No paid subscription.</summary>
    Free = 0,

    /// <summary>Community (free, registered) tier.</summary>
    Community,

    /// <summary>Premium tier, the lowest paid rung of the Premium &lt; Professional &lt; Enterprise ladder.</summary>
    Premium,

    /// <summary>Professional tier.</summary>
    Professional,

    /// <summary>Enterprise tier.</summary>
    Enterprise,

    /// <summary>Pro subscription.</summary>
    Pro,

    /// <summary>Pro bought once, without expiry.</summary>
    ProLifetime,

    /// <summary>Teams subscription.</summary>
    Teams,

    /// <summary>Any paid subscription, where the plan is not told apart.</summary>
    Paid,
}
