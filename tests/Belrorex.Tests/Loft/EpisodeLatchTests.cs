using Belrorex.Loft.Anomaly;
using Xunit;

namespace Belrorex.Tests.Loft;

public class EpisodeLatchTests
{
    [Fact]
    public void An_episode_fires_once_until_it_is_cleared()
    {
        var latch = new EpisodeLatch();

        Assert.True(latch.TryFire("ADT:silence"));
        Assert.False(latch.TryFire("ADT:silence"));
        Assert.True(latch.TryFire("ORU:silence"));

        latch.Clear("ADT:silence");

        Assert.True(latch.TryFire("ADT:silence"));
        Assert.Equal(2, latch.ActiveKeys.Count);
    }
}
