namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>A tool as the model is told of it: its name, what it does and its arguments.</summary>
public sealed record AgentToolDescriptor(string Name, string Description, IReadOnlyList<AgentToolParameter> Parameters);

/// <summary>One argument of an <see cref="AgentToolDescriptor"/>; <paramref name="Type"/> is a JSON-schema type.</summary>
public sealed record AgentToolParameter(string Name, string Type, string Description);
