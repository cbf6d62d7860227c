using System.Diagnostics;
using System.Net;
using SimClient.Sources;
using XPlaneStandIn;

namespace SimClient.Tests;

[Collection("udp")]
public class XPlaneTests
{
    /// <summary>
    /// The reported heading of 370 is expected back as 10, and hpath as the track.
    /// </summary>
    private static readonly Dictionary<string, float> Values = new()
    {
        ["sim/flightmodel/position/latitude"] = 47.6f,
        ["sim/flightmodel/position/longitude"] = -122.3f,
        ["sim/flightmodel/position/elevation"] = 1000f,
        ["sim/flightmodel/position/true_psi"] = 370f,
        ["sim/flightmodel/position/theta"] = 2.5f,
        ["sim/flightmodel/position/phi"] = -5f,
        ["sim/flightmodel/position/groundspeed"] = 50f,
        ["sim/flightmodel/position/hpath"] = 12f,
    };

    private static RrefServer StartXPlane()
    {
        var xp = new RrefServer(Values, new IPEndPoint(IPAddress.Loopback, XPlaneSource.XPlanePort));
        xp.Start();
        return xp;
    }

    [Fact]
    public void WaitsForXPlaneGoesStaleWhenItStopsAndUnsubscribesOnDispose()
    {
        var source = new XPlaneSource("localhost", 30);
        source.Start();
        // This status appears before any server runs, so the source sends its subscriptions
        // without waiting for an answer.
        Wait.Until(() => source.LastError?.StartsWith("Subscribed to X-Plane") == true);
        Assert.False(source.TryGetState(out _));

        var xp = StartXPlane();
        SimState s = default;
        Wait.Until(() => source.TryGetState(out s));
        // The expected values use float literals because the source's values arrive as floats;
        // 47.6 as a double would not match.
        Assert.Equal(new SimState(47.6f, -122.3f, 1000, 12, 50, 10, 2.5, -5), s);
        Assert.True(source.IsConnected);
        // Eight subscriptions, one for each dataref in Values.
        Assert.Equal(8, xp.Subscriptions);

        // X-Plane quits: stale three seconds after its last packet; back: subscribed again
        xp.Dispose();
        Wait.Until(() => !source.TryGetState(out _));
        var quiet = (DateTime.UtcNow - xp.LastSent).TotalSeconds;
        Assert.True(quiet >= 2.5, $"stale {quiet:0.00} s after X-Plane's last packet");
        // A new server on the same port must receive fresh subscriptions from the same source
        // object.
        using var again = StartXPlane();
        Wait.Until(() => source.TryGetState(out _));

        source.Dispose();
        Wait.Until(() => again.Subscriptions == 0);
    }

    [Fact]
    public void TheRunningStandInIsDetectedByItsProcessName()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "X-Plane-StandIn");
        using var p = Process.Start(exe, "1 2 3 4 5 6 7 8");
        try
        {
            // The pause gives the started process time to appear in the process list.
            Thread.Sleep(300);
            Assert.Equal(SimKind.XPlane, SimDetector.Detect());
        }
        finally { p.Kill(); p.WaitForExit(); }
        Assert.Equal(SimKind.None, SimDetector.Detect());
    }
}
