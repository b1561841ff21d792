/*
 * Holds the configurable sender address for emailed reports.
 */
namespace Belrorex.Loft.Analytics;

public sealed record LoftEmailDeliveryOptions
{
    /// <summary>
    /// Unless an object initializer sets it, the fixed default sender applies.
    /// </summary>
    public string FromAddress { get; init; } = "reports@mailer.example";
}
