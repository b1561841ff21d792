using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Generation;
using Xunit;

namespace Belrorex.Tests.Hl7;

public class GenerationTests
{
    [Theory]
    [InlineData("ADT^A01")]
    [InlineData("ORU^R01")]
    public async Task Generated_message_validates_clean(string messageType)
    {
        var options = new GenerationOptions { Seed = 42, Hl7Version = "2.5.1", SegmentProbabilities = new() { ["DG1"] = 1.0, ["OBX"] = 1.0 } };
        var generated = await Hl7ServiceFactory.Generation().GenerateSyntheticDataAsync("hl7", messageType, 3, options);
        Assert.True(generated.IsSuccess);
        Assert.Equal(3, generated.Value.Count);

        foreach (var message in generated.Value)
        {
            Assert.Contains($"|{messageType}^", message);
            var result = await Hl7ServiceFactory.Validation().ValidateAsync(message, "hl7", null, ValidationMode.Conformance);
            Assert.True(result.IsSuccess);
            Assert.True(result.Value.Issues.Count == 0, string.Join("\n", result.Value.Issues.Select(i => $"{i.RuleId} {i.Location} {i.Message}")) + "\n" + message);
            Assert.Empty(result.Value.SemanticFindings);
        }
    }
}
