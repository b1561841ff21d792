namespace Belrorex.Core.Domain.Validation;

/// <summary>Where a clinical finding came from.</summary>
public enum SemanticFindingSource
{
    /// <summary>A deterministic check against known code sets and the message's own values.</summary>
    KnownCodeCheck
}
