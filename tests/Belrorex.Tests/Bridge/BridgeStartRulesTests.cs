using Belrorex.Bridge.Services.ServiceHost;
using Belrorex.Core.Application.Services.Licensing;
using Belrorex.Core.Common.Types;
using Xunit;

namespace Belrorex.Tests.Bridge;

public class BridgeStartRulesTests
{
    [Fact]
    public void Service_flag_with_config_selects_service_mode_and_that_file()
    {
        var parsed = ServiceArgParser.Parse(["--urls", "http://127.0.0.1:5000", "--service", "--config", "/tmp/x.yaml"]);

        Assert.True(parsed.IsServiceMode);
        Assert.Equal("/tmp/x.yaml", parsed.ResolvedConfigPath);
        Assert.False(ServiceArgParser.Parse(["--urls", "http://127.0.0.1:5000"]).IsServiceMode);
    }

    [Fact]
    public void Pro_claim_is_the_professional_tier_and_unknown_claims_are_free()
    {
        Assert.Equal(SubscriptionTier.Professional, TierClaims.ToTier("pro"));
        Assert.Equal(SubscriptionTier.Enterprise, TierClaims.ToTier("Enterprise"));
        Assert.Equal(SubscriptionTier.Free, TierClaims.ToTier("platinum"));
    }

    [Fact]
    public void Licence_key_is_refused_when_no_public_key_is_configured()
    {
        var validator = new LicenseKeyValidator(new NoKey(), new SystemTimeProvider());

        var result = validator.Validate("eyJlbWFpbCI6ImFAYi5jIiwidGllciI6ImVudGVycHJpc2UifQ.c2ln", "a@b.c");

        Assert.False(result.IsValid);
        Assert.Null(result.Payload);
    }

    private sealed class NoKey : ILicensePublicKeyProvider
    {
        public string? GetPublicKeyPem() => null;
    }
}
