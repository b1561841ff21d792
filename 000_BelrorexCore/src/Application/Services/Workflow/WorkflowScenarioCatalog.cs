using Belrorex.Core.Application.Interfaces.Workflow;
using Belrorex.Core.Domain.Transformation.Entities;

namespace Belrorex.Core.Application.Services.Workflow;

/// <summary>The built-in workflow scenarios.</summary>
public sealed class WorkflowScenarioCatalog : IWorkflowScenarioCatalog
{
    private static readonly IReadOnlyList<WorkflowScenario> Scenarios =
    [
        new()
        {
            Id = "inpatient-stay",
            Name = "Inpatient stay",
            Description = "A patient is admitted, a lab result comes back and the patient is discharged.",
            Standards = ["hl7"],
            Metadata = new Dictionary<string, string> { ["category"] = "ADT" },
            Tags = ["admission", "results", "discharge"],
            Steps =
            [
                Step(1, "Admit", "ADT^A01", "The patient is admitted to a ward.", "Patient", "Encounter"),
                Step(2, "Lab result", "ORU^R01", "The chemistry panel is resulted.", "Patient", "Observation", "DiagnosticReport"),
                Step(3, "Discharge", "ADT^A03", "The patient is discharged home.", "Patient", "Encounter"),
            ],
        },
        new()
        {
            Id = "outpatient-lab",
            Name = "Outpatient lab order",
            Description = "An outpatient is registered, a lab test is ordered and resulted.",
            Standards = ["hl7"],
            Metadata = new Dictionary<string, string> { ["category"] = "Orders" },
            Tags = ["registration", "orders", "results"],
            Steps =
            [
                Step(1, "Register", "ADT^A04", "The outpatient is registered.", "Patient", "Encounter"),
                Step(2, "Order", "ORM^O01", "The clinician orders a lab panel.", "Patient", "ServiceRequest"),
                Step(3, "Result", "ORU^R01", "The lab panel is resulted.", "Patient", "Observation", "DiagnosticReport"),
            ],
        },
        new()
        {
            Id = "appointment-visit",
            Name = "Appointment visit",
            Description = "An appointment is booked, the patient arrives and their details are updated.",
            Standards = ["hl7"],
            Metadata = new Dictionary<string, string> { ["category"] = "Scheduling" },
            Tags = ["scheduling", "registration"],
            Steps =
            [
                Step(1, "Book", "SIU^S12", "A new appointment is booked.", "Patient", "Appointment"),
                Step(2, "Arrive", "ADT^A04", "The patient is registered on arrival.", "Patient", "Encounter"),
                Step(3, "Update", "ADT^A08", "The patient's details are updated.", "Patient"),
            ],
        },
    ];

    public WorkflowScenario? GetByName(string name) =>
        Scenarios.FirstOrDefault(s =>
            string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(s.Id, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<WorkflowScenario> GetAll() => Scenarios;

    private static WorkflowStep Step(int order, string name, string messageType, string description, params string[] entities) => new()
    {
        Order = order,
        Name = name,
        Description = description,
        Parameters = new Dictionary<string, object>
        {
            ["messageType"] = messageType,
            ["standard"] = "hl7",
            ["entities"] = entities,
        },
    };
}
