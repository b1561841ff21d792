using Hl7.Fhir.Model;
using Microsoft.Extensions.DependencyInjection;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Mapping.Centricity;
using Belrorex.Migrate.Mapping.Policies;
using Xunit;

namespace Belrorex.Tests.Migrate;

public class CentricityMappingTests
{
    [Fact]
    public void A_procedure_view_row_with_a_vaccine_CPT_code_becomes_a_restricted_Immunization()
    {
        var services = new ServiceCollection()
            .AddSingleton<ISensitiveChartPolicy, RestrictedMetaSecurityPolicy>()
            .AddCentricityMappers()
            .AddCentricityExportables()
            .BuildServiceProvider();
        var procedureView = services.GetServices<IExportableTransformer>()
            .Single(t => t.SourceView == CentricityProcedureTransformer.SourceViewName);

        var row = new ResourceRow("FHIR_PROCEDUREVIEW", new Dictionary<string, object>
        {
            ["OID"] = "7001",
            ["PATIENTID"] = "42",
            ["CODE"] = "90040",
            ["SERVICEDATE"] = new DateTime(2024, 5, 1),
            ["SENSITIVECHART"] = 1,
        });

        var result = procedureView.Transform(row);

        var immunization = Assert.IsType<Immunization>(result.Value);
        Assert.Equal("7001", immunization.Id);
        Assert.Equal("Patient/42", immunization.Patient.Reference);
        Assert.Equal("90040", immunization.VaccineCode.Coding.Single().Code);
        Assert.Equal("R", immunization.Meta.Security.Single().Code);
    }
}
