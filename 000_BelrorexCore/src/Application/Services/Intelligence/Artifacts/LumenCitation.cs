namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>A source a tool result cites: a label for people and a product link.</summary>
public sealed record LumenCitation
{
    public string Label { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
}
