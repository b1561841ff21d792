/*
 * Positional record of string-keyed usage metrics plus a nullable tier.
 */
using System.Collections.Generic;

namespace Belrorex.Bridge.Contracts;

public record UsageInfoResponse(Dictionary<string, UsageMetricResponse> Metrics, string? Tier);
