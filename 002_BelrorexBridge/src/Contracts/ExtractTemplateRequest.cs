namespace Belrorex.Bridge.Contracts;

/// <summary>A message whose template is wanted (<c>POST /foundry/templates/extract</c>).</summary>
public record ExtractTemplateRequest
{
    public string Message { get; init; } = string.Empty;
}
