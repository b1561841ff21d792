using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Healing;
using Belrorex.Loft.Healing.Models;
using Xunit;

namespace Belrorex.Tests.Healing;

public class HealingRuleLifecycleTests
{
    [Fact]
    public async Task A_proposed_rule_is_approved_monitored_into_Active_and_then_heals_messages()
    {
        // Both repositories share one intelligence database, as AddLoftIntelligence registers them.
        var connectionString = $"Data Source={Path.Combine(Path.GetTempPath(), $"healing-{Guid.NewGuid():N}.db")}";
        var rules = new HealingRuleRepository(connectionString, NullLogger<HealingRuleRepository>.Instance);
        var review = new HealingReviewRepository(connectionString, NullLogger<HealingReviewRepository>.Instance);
        await review.InitializeAsync();
        await rules.InitializeAsync();

        await review.SaveRuleAsync(new HealingRule
        {
            Id = "rule-1",
            InterfaceId = "ADT_IN",
            DeviationFingerprintKey = "PID.8:value-set",
            RuleType = "FieldValueMap",
            RuleDefinitionJson = """{"fieldPath":"PID.8","mappings":{"X":"U"}}""",
            State = HealingRuleState.Proposed,
            Priority = 100,
            CreatedAt = DateTime.UtcNow,
        });

        var lifecycle = new HealingRuleLifecycle(rules, NullLogger<HealingRuleLifecycle>.Instance) { MonitoringThreshold = 2 };
        Assert.Equal(HealingRuleState.Monitoring, (await lifecycle.ApproveAsync("rule-1", "ops")).Value.State);
        await lifecycle.RecordMonitoringPassAsync("rule-1", validationPassed: true);
        Assert.Equal(HealingRuleState.Active, (await lifecycle.RecordMonitoringPassAsync("rule-1", validationPassed: true)).Value.State);
        Assert.Equal(HealingRuleState.Active, (await review.GetRuleAsync("rule-1"))!.State);

        var applicator = new HealingRuleApplicator(rules, NullLogger<HealingRuleApplicator>.Instance);
        var healed = await applicator.ApplyRulesAsync("ADT_IN", "msg-1",
            "MSH|^~\\&|A|B|C|D|20260101||ADT^A01|1|P|2.5\rPID|1||123||DOE^JANE||19800101|X");

        Assert.True(healed.WasHealed);
        Assert.Contains("|19800101|U", healed.MessageContent);
        Assert.Single(await rules.ListApplicationsAsync("rule-1"));
    }
}
