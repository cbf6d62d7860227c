using System.Collections.Concurrent;
using System.Globalization;
using SimClient;

namespace SimClient.Tests;

[Collection("udp")]
public class FeedEngineTests
{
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

        var lines = device.Receive(TimeSpan.FromSeconds(3));
        int gps = lines.Count(l => l.StartsWith("XGPSTest1,"));
        int att = lines.Count(l => l.StartsWith("XATTTest1,"));
        Assert.InRange(att, 22, 34);
        Assert.InRange(gps, 4, 8);

        var f = lines.First(l => l.StartsWith("XGPS")).Split(',');
        Assert.InRange(double.Parse(f[1], CultureInfo.InvariantCulture), -122.26, -122.17);   // within 3 km
        Assert.InRange(double.Parse(f[2], CultureInfo.InvariantCulture), 47.46, 47.53);
        Assert.Equal(762.0, double.Parse(f[3], CultureInfo.InvariantCulture));

        var last = snaps.Last();
        Assert.Equal(SimKind.Demo, last.Sim);
        Assert.Equal("Broadcasting to 1 device", last.Status);
        Assert.Equal(new[] { "127.0.0.1" }, last.Peers);
        Assert.Equal(10, last.AttPerSec);
        Assert.Equal(2, last.GpsPerSec);
        Assert.Equal(att + gps, last.DatagramsSent, 10.0);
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
