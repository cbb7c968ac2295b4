/*
 * Loads each shipped Core config through its provider's static Get and checks the entries the
 * tests rely on: the sample ship and its cranes, option lists holding both a none entry and real
 * ones, and the lashing report defaults.
 */
using NorvoDex.Core.Config;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// Loads each shipped Core config through its provider (the file beside NorvoDex.Core.dll) and checks
/// that it passes the provider's rules and holds what the jobs rely on.
/// </summary>
public class ConfigTests
{
    /// <summary>
    /// The ship type that the crane config and at least one spreader option must name.
    /// </summary>
    private const string ShipType = "SampleShip";

    [Fact]
    public void CraneConfig_LoadsSampleShipWithTwoCranes()
    {
        var ship = Assert.Single(CraneConfigProvider.Get().Ships);
        Assert.Equal(ShipType, ship.ShipType);
        // The crane ids must be exactly 1 and 2, in that order.
        Assert.Equal(new[] { 1, 2 }, ship.Cranes.Select(crane => crane.Id));
    }

    [Fact]
    public void CraneHookConfig_Loads()
    {
        Assert.False(string.IsNullOrWhiteSpace(CraneHookConfigProvider.Get().BlockFileName));
    }

    [Fact]
    public void HebOptions_LoadWithNoneAndABlock()
    {
        var options = HebOptionsConfigProvider.Get();
        Assert.Contains(options, option => option.IsNone);
        Assert.Contains(options, option => !option.IsNone);
    }

    [Fact]
    public void StopperOptions_LoadWithNoneAndARatedBlock()
    {
        var options = StopperOptionsConfigProvider.Get();
        Assert.Contains(options, option => option.IsNone);
        Assert.Contains(options, option => !option.IsNone && option.MaxKn > 0);
    }

    [Fact]
    public void ShackleOptions_LoadAfterBuiltInNone()
    {
        var options = ShackleOptionsConfigProvider.Get();
        // The built-in none option comes first, so a count above 1 shows that the file added at
        // least one shackle.
        Assert.True(options[0].IsNone);
        Assert.True(options.Count > 1);
    }

    [Fact]
    public void SpreaderOptions_LoadAndSupportTheSampleShip()
    {
        Assert.Contains(SpreaderOptionsConfigProvider.Get(), option => option.SupportsVessel(ShipType));
    }

    [Fact]
    public void LashingReportConfig_LoadsWithTwoDefaultLashings()
    {
        Assert.Equal(2, LashingReportConfigProvider.Get().Defaults.Lashings.Count);
    }
}
