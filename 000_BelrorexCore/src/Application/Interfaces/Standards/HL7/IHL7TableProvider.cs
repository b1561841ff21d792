using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Application.Interfaces.Standards.HL7;

/// <summary>The code tables of one HL7 version.</summary>
public interface IHL7TableProvider
{
    /// <summary>Table <paramref name="tableId"/> (e.g. 1 for Administrative Sex); a failure when it is not held.</summary>
    Task<Result<HL7TableDefinition>> GetTableAsync(int tableId);
}
