/*
 * Declares immutable request and result records for binding an investigation bundle to a profile
 * and planning a rerun; each status, binding and plan carries an expiry time.
 */
namespace Belrorex.Bridge.Contracts;

using System;

public record InvestigationBindingExpectationRequest
{
    public required string BundleId { get; init; }

    public required string SafeLabel { get; init; }

    public string? ProfileId { get; init; }

    public string? ProfileVersion { get; init; }
}

/// <summary>
/// Because it derives from the expectation request, a rerun plan request can be passed anywhere
/// that request type is accepted.
/// </summary>
public sealed record InvestigationRerunPlanRequest : InvestigationBindingExpectationRequest
{
    public required string Operation { get; init; }
}

public sealed record InvestigationBindingStatus(
    string Handle,
    string SafeLabel,
    bool Bound,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// The profile fields here are non-nullable, unlike the optional ones on the request.
/// </summary>
public sealed record InvestigationResolvedBinding(
    string Handle,
    string BundleId,
    string SafeLabel,
    string ProfileId,
    string ProfileVersion,
    string EnvironmentLabel,
    string Endpoint,
    string CredentialReference,
    string RawArtifactPath,
    string RawArtifactDigest,
    DateTimeOffset ExpiresAtUtc);

public sealed record InvestigationRerunPlan(
    string PlanId,
    string Handle,
    string BundleId,
    string SafeLabel,
    string ProfileId,
    string ProfileVersion,
    string Operation,
    bool ConfirmationRequired,
    DateTimeOffset ExpiresAtUtc);
