using Belrorex.Core.Infrastructure.Data;
using Belrorex.Flock.Core;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Seeding;
using Xunit;

namespace Belrorex.Tests.Flock;

public class SeedPlannerTests
{
    private const string Ddl = """
        CREATE TABLE patients (id SERIAL PRIMARY KEY, mrn VARCHAR(20) NOT NULL, last_name TEXT NOT NULL);
        CREATE TABLE members (member_id UUID PRIMARY KEY, patient_id INT NOT NULL REFERENCES patients(id));
        CREATE TABLE diagnoses (id SERIAL PRIMARY KEY, patient_id INT NOT NULL REFERENCES patients(id),
                                member_id UUID REFERENCES members(member_id), icd10_code VARCHAR(10) NOT NULL);
        """;

    [Fact]
    public async Task Foreign_keys_point_at_the_parent_row_made_from_the_same_patient()
    {
        var schema = DdlSchemaParser.Parse(Ddl, "postgres").Value.Schema;
        var population = await new PopulationGenerator(new Icd10DiagnosisDataSource())
            .GenerateAsync(new PopulationOptions { Count = 30 }, seed: 3, new DateOnly(2025, 6, 1));

        var plan = SeedPlanner.Plan(schema.Tables, population, profile: null, SeedTargetState.Empty).Value;

        var patients = plan.Tables.Single(t => t.Table.Name == "patients");
        var members = plan.Tables.Single(t => t.Table.Name == "members");
        var diagnoses = plan.Tables.Single(t => t.Table.Name == "diagnoses");
        Assert.Equal(["patients", "members", "diagnoses"], plan.Tables.Select(t => t.Table.Name));
        Assert.Equal(population.Diagnoses.Count(), diagnoses.Rows.Count);
        Assert.Contains("id", patients.Returned);

        var patientIndex = plan.Tables.ToList().IndexOf(patients);
        foreach (var row in diagnoses.Rows)
        {
            // The database assigns patients.id, so the row points at the patients row of its own patient.
            var patientKey = Assert.IsType<KeyRef>(row.Values[diagnoses.Columns.ToList().IndexOf("patient_id")]);
            Assert.Equal(patientIndex, patientKey.Table);
            Assert.Equal(row.Patient, patients.Rows[patientKey.Row].Patient);

            // members.member_id is written by the seed, so the value itself is copied from that patient's member row.
            var memberId = row.Values[diagnoses.Columns.ToList().IndexOf("member_id")];
            var memberRow = members.Rows.Single(m => Equals(m.Values[members.Columns.ToList().IndexOf("member_id")], memberId));
            Assert.Equal(row.Patient, memberRow.Patient);
        }

        Assert.All(SeedPlanner.CheckForeignKeys(plan, SeedTargetState.Empty), check => Assert.True(check.Passed));
    }
}
