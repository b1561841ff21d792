using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Application.Interfaces.Standards.HL7;

/// <summary>The segment definitions of one HL7 version.</summary>
public interface IHL7SegmentProvider
{
    /// <summary>The definition of segment <paramref name="code"/>; a failure when it is not held.</summary>
    Task<Result<HL7SegmentDefinition>> GetSegmentAsync(string code);
}
