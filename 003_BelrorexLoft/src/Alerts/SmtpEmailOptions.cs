namespace Belrorex.Loft.Alerts;

/// <summary>
/// Settings of an SMTP alert channel. Username and password are sent only when both are set.
/// </summary>
public sealed record SmtpEmailOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 587;
    public required string From { get; init; }
    public required IReadOnlyList<string> To { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public bool UseTls { get; init; } = true;
}
