using System.Text.Json;
using Belrorex.Core.Infrastructure.Data;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Validation;
using Xunit;

namespace Belrorex.Tests.Flock;

public class PopulationGeneratorTests
{
    private static readonly DateOnly AsOf = new(2025, 6, 1);

    [Fact]
    public async Task The_same_seed_and_day_give_the_same_population_and_another_seed_a_different_one()
    {
        var generator = new PopulationGenerator(new Icd10DiagnosisDataSource());
        var options = new PopulationOptions { Count = 50, EdgeCaseProfile = "all" };

        var first = await generator.GenerateAsync(options, seed: 7, AsOf);
        var again = await generator.GenerateAsync(options, seed: 7, AsOf);
        var other = await generator.GenerateAsync(options, seed: 8, AsOf);

        Assert.Equal(JsonSerializer.Serialize(first), JsonSerializer.Serialize(again));
        Assert.NotEqual(JsonSerializer.Serialize(first), JsonSerializer.Serialize(other));
        Assert.Empty(PopulationValidator.Validate(first));
    }
}
