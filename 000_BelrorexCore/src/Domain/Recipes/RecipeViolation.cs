namespace Belrorex.Core.Domain.Recipes;

/// <summary>One recipe rule broken: the rule's id (e.g. <c>RCP-ID</c>) and what is wrong.</summary>
public sealed record RecipeViolation(string RuleId, string Message);
