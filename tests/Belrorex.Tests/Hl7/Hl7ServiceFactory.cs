using Belrorex.Core.Application.Services.Semantic;
using Belrorex.Core.Application.Services.Validation;
using Belrorex.Core.Application.Services.VendorIntelligence;
using Belrorex.Core.Infrastructure.Data;
using Belrorex.Core.Services.MessageGeneration;

namespace Belrorex.Tests.Hl7;

/// <summary>The HL7 services joined as the program registers them.</summary>
internal static class Hl7ServiceFactory
{
    public static MessageValidationService Validation() =>
        new(new VendorProfileService(), new SemanticCheckRunner(new Icd10DiagnosisDataSource()));

    public static GenerationEngine Generation() =>
        new([new HL7MessageGenerationPlugin(new Icd10DiagnosisDataSource())]);
}
