using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>A product's playbooks: ordered steps over the capabilities in the catalog.</summary>
public interface ILumenPlaybookContributor
{
    LumenProduct Product { get; }

    IReadOnlyList<LumenPlaybook> Contribute(ILumenCapabilityCatalog capabilities);
}
