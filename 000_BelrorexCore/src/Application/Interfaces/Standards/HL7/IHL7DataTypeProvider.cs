using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Application.Interfaces.Standards.HL7;

/// <summary>The data type definitions of one HL7 version.</summary>
public interface IHL7DataTypeProvider
{
    /// <summary>The definition of data type <paramref name="code"/>; a failure when it is not held.</summary>
    Task<Result<HL7DataTypeDefinition>> GetDataTypeAsync(string code);
}
