using Belrorex.Core;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// De-identification pipeline that strips PHI from Belrorex.Loft telemetry before collection.
/// </summary>
public interface ITelemetryDeIdentifier
{
    /// <summary>
    /// De-identifies an HL7 message by stripping PHI from sensitive fields.
    /// </summary>
    Task<Result<string>> DeIdentifyMessageAsync(string hl7Message);

    /// <summary>
    /// De-identifies a single field value by redacting patterns that resemble PHI.
    /// </summary>
    string DeIdentifyFieldValue(string fieldValue, string segmentType, int fieldIndex);
}
