using Belrorex.Core.Domain.Transformation.Entities;

namespace Belrorex.Core.Application.Interfaces.Workflow;

/// <summary>The workflow scenarios the engine can walk through.</summary>
public interface IWorkflowScenarioCatalog
{
    /// <summary>The scenario whose name or id is <paramref name="name"/> (case-insensitive), or null.</summary>
    WorkflowScenario? GetByName(string name);

    IReadOnlyList<WorkflowScenario> GetAll();
}
