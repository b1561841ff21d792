namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>The outcome of one SSH authentication attempt against an SFTP dependency.</summary>
/// <param name="Outcome">Whether the server authenticated, refused, could not be reached, or was not asked.</param>
/// <param name="Detail">Why, for every outcome but <see cref="SftpAuthOutcome.Authenticated"/>; never secret material.</param>
public sealed record SftpAuthResult(SftpAuthOutcome Outcome, string? Detail);
