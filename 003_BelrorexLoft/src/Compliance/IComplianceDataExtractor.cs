/*
 * Declares one step that turns raw HL7 text into compliance events.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Compliance.Models;
using Belrorex.Core;

namespace Belrorex.Loft.Compliance;

public interface IComplianceDataExtractor
{
    List<ComplianceEvent> Extract(string rawHl7);
}
