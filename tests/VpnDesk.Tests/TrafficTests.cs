/*
 * Checks how TrafficMeter turns counter samples into rates, how rates are formatted and how
 * WireGuard transfer output is summed.
 */
namespace VpnDesk.Tests;

public class TrafficTests
{
    [Fact]
    public void RasCountersWrapAt32BitsAndAnotherConnectionStartsOver()
    {
        var meter = new TrafficMeter();
        meter.Observe(4_294_967_000, 100, 7, 1000);
        Assert.Null(meter.Current);
        Thread.Sleep(200);
        // Received wraps past 2^32: 4,294,967,296 − 4,294,967,000 + 200 = 496, against 300 − 100 =
        // 200 sent, a ratio of 2.48.
        meter.Observe(200, 300, 7, 1200);
        Assert.True(meter.Current is { Receive: > 0, Send: > 0 } rate && rate.Receive / rate.Send > 2 && rate.Receive / rate.Send < 3);
        // The third argument changing from 7 to 8 starts over with no rate, as does the fourth
        // falling from 1400 to 100.
        meter.Observe(5000, 5000, 8, 1400);
        Assert.Null(meter.Current);
        meter.Observe(6000, 6000, 8, 100);
        Assert.Null(meter.Current);
    }

    [Fact]
    public void CountersGoingBackResetAndStaleSamplesGiveNoRate()
    {
        var meter = new TrafficMeter();
        meter.Observe(1000, 1000);
        Thread.Sleep(100);
        meter.Observe(500, 2000);
        Assert.Null(meter.Current);
        Thread.Sleep(100);
        meter.Observe(1500, 3000);
        Assert.NotNull(meter.Current);
        meter.Reset();
        Assert.Null(meter.Current);
        meter.Observe(2000, 4000);
        Thread.Sleep(100);
        meter.Observe(3000, 5000);
        // Six seconds without a sample leave the last rate stale, so Current is null.
        Thread.Sleep(6000);
        Assert.Null(meter.Current);
    }

    [Fact]
    public void RatesAreFormattedInDecimalUnits()
    {
        Assert.Equal("2,5 Мбит/с", TrafficRate.Format(2_500_000));
        // 15,300 shows as 15 kbit/s, with decimal units of 1000.
        Assert.Equal("15 кбит/с", TrafficRate.Format(15_300));
        Assert.Equal("7 бит/с", TrafficRate.Format(7));
    }

    [Fact]
    public void WireGuardTransferIsSummedOverPeers()
    {
        Assert.Equal((300UL, 30UL), WireGuardTrafficParser.Parse("peerA=\t100\t10\r\npeerB=\t200\t20\n"));
        Assert.Null(WireGuardTrafficParser.Parse("Unable to access interface\n"));
    }
}
