using Xunit;

public class ClawlineTests
{
    [Fact]
    public void HarpoonDashCheckMakesOnlyTheNextSilkCostFree()
    {
        Host.Reset();
        var config = new HeroControllerConfig { CanHarpoonDash = true };
        var data = new PlayerData { silk = 10 };
        _ = config.CanHarpoonDash;
        data.TakeSilk(3);
        Assert.Equal(10, data.silk);
        data.TakeSilk(3);
        Assert.Equal(7, data.silk);
        // Several reads still skip only one cost.
        _ = config.CanHarpoonDash;
        _ = config.CanHarpoonDash;
        data.TakeSilk(2);
        data.TakeSilk(2);
        Assert.Equal(5, data.silk);
        // A cost in a later frame is not the dash's.
        _ = config.CanHarpoonDash;
        Host.Frames(.05f);
        data.TakeSilk(2);
        Assert.Equal(3, data.silk);
    }
}
