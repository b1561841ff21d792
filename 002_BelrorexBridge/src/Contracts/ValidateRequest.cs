/*
 * Request body for validating message text, with optional standard, mode and vendor profile.
 */
namespace Belrorex.Bridge.Contracts;

public record ValidateRequest
{
    public required string  MessageContent { get; init; }
    public          string? Standard       { get; init; }
    public          string? Mode           { get; init; }
    public          string? VendorProfile  { get; init; }
}
