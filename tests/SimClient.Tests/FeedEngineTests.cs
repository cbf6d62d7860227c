using System.Collections.Concurrent;
using System.Globalization;
using SimClient;

namespace SimClient.Tests;

[Collection("udp")]
public class FeedEngineTests
{
    /// <summary>att : gps is 10 : 2, give or take one sentence of each.</summary>
    private static bool TenToTwo(int att, int gps) => att - 1 <= 5.0 * (gps + 1) && 5.0 * (gps - 1) <= att + 1;

    [Fact]
    public void DemoFeedReachesAnAnnouncingDeviceAtTheSetRates()
    {
        using var device = new FakeDevice();
        var snaps = new ConcurrentQueue<FeedSnapshot>();
        using var engine = new FeedEngine(new FeedSettings
        {
            ManualSource = SimKind.Demo, AttitudeHz = 10, PositionHz = 2, Name = "Test1",
        });
        engine.Updated += snaps.Enqueue;
        engine.Start();
        FakeDevice.Announce();

        // the ticks before the engine hears the device go to nobody: count from there
        FeedSnapshot? listed = null;
        Wait.Until(() => (listed = snaps.FirstOrDefault(s => s.Status == "Broadcasting to 1 device")) != null);
        Assert.Equal(SimKind.Demo, listed!.Sim);
        Assert.Equal(new[] { "127.0.0.1" }, listed.Peers);

        // 20 XATT with the XGPS among them at the set rates; a stall under load
        // can upset one stretch, so each try takes the next (announcing again,
        // as a device does every few seconds)
        var lines = new List<string>();
        int Count(string head) => lines.Count(l => l.StartsWith(head));
        Wait.Until(() =>
        {
            FakeDevice.Announce();
            lines = device.ReceiveUntil(l => l.Count(x => x.StartsWith("XATTTest1,")) >= 20);
            return TenToTwo(Count("XATTTest1,"), Count("XGPSTest1,"));
        });

        var f = lines.First(l => l.StartsWith("XGPS")).Split(',');
        Assert.InRange(double.Parse(f[1], CultureInfo.InvariantCulture), -122.26, -122.17);   // within 3 km
        Assert.InRange(double.Parse(f[2], CultureInfo.InvariantCulture), 47.46, 47.53);
        Assert.Equal(762.0, double.Parse(f[3], CultureInfo.InvariantCulture));

        Wait.Until(() => snaps.Any(s => s.AttPerSec >= 5 && s.GpsPerSec >= 1 && TenToTwo(s.AttPerSec, s.GpsPerSec)));
        Wait.Until(() => snaps.Last().DatagramsSent >= 20);   // one XATT a datagram at most
    }

    [Fact]
    public void MsfsOffWindowsIsReportedThenDemoFeedsAfterASwitch()
    {
        var snaps = new ConcurrentQueue<FeedSnapshot>();
        using var engine = new FeedEngine(new FeedSettings { ManualSource = SimKind.Msfs });
        engine.Updated += snaps.Enqueue;
        engine.Start();

        FeedSnapshot? msfs = null, demo = null;
        Wait.Until(() => (msfs = snaps.FirstOrDefault(s => s.Detail != null)) != null);
        Assert.Equal(SimKind.Msfs, msfs!.Sim);
        Assert.Contains("needs Windows", msfs.Detail);
        Assert.False(msfs.HaveState);

        engine.Settings = new FeedSettings { ManualSource = SimKind.Demo };
        Wait.Until(() => (demo = snaps.FirstOrDefault(s => s.HaveState)) != null);
        Assert.Equal(SimKind.Demo, demo!.Sim);
        Assert.Null(demo.Detail);
    }
}
