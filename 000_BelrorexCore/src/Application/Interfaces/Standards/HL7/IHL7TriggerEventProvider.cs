using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Application.Interfaces.Standards.HL7;

/// <summary>The message structures (trigger events) of one HL7 version.</summary>
public interface IHL7TriggerEventProvider
{
    /// <summary>The structure codes held, with underscores (e.g. <c>ADT_A01</c>).</summary>
    Task<Result<IReadOnlyList<string>>> GetAvailableTriggerEventsAsync();

    /// <summary>The structure of <paramref name="code"/> (<c>ADT_A01</c>); a failure when it is not held.</summary>
    Task<Result<HL7TriggerEvent>> GetTriggerEventAsync(string code);
}
