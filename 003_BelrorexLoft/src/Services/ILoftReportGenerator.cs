/*
 * Contract that produces text or JSON reports covering a look-back TimeSpan.
 */
namespace Belrorex.Loft.Services;

public interface ILoftReportGenerator
{
    Task<string> GenerateTextReportAsync(TimeSpan since);
    Task<string> GenerateJsonReportAsync(TimeSpan since);
}
