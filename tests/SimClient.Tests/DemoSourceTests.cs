/*
 * Starts the demo source at fixed centre, radius, altitude and speed, then checks that its state
 * lies on that circle and has the matching heading and bank.
 */
using SimClient.Sources;

namespace SimClient.Tests;

public class DemoSourceTests
{
    [Fact]
    public void FliesACoordinatedCircleRoundTheCentre()
    {
        using var demo = new DemoSource(47.4931, -122.2151, 2500.0, 110.0, 3000.0);
        Assert.False(demo.TryGetState(out _));   // nothing before Start
        demo.Start();
        // The sleep gives the started source time to produce its first state.
        Thread.Sleep(200);

        Assert.True(demo.TryGetState(out var s));
        // The offset from the centre is turned into metres on a sphere of 6,371 km; east is scaled
        // by cos(latitude) because longitude degrees shrink away from the equator.
        double north = (s.LatitudeDeg - 47.4931) * Math.PI / 180 * 6_371_000;
        double east = (s.LongitudeDeg + 122.2151) * Math.PI / 180 * 6_371_000 * Math.Cos(47.4931 * Math.PI / 180);
        Assert.Equal(3000.0, Math.Sqrt(north * north + east * east), 1);
        // The state's altitude is in metres and 0.3048 m is one foot, so 2500 ft must come back.
        Assert.Equal(2500.0, s.AltitudeMeters / 0.3048, 6);
        Assert.Equal(110.0, s.GroundSpeedMps * 3600 / 1852, 6);

        // heading along the circle (clockwise: bearing from the centre + 90°),
        // track the same, banked right as v²/(g·r) asks
        double bearing = Math.Atan2(east, north) * 180 / Math.PI;
        Assert.Equal(Sentences.Norm360(bearing + 90), s.HeadingTrueDeg, 1);
        Assert.Equal(s.HeadingTrueDeg, s.GroundTrackDeg);
        double v = 110.0 * 1852 / 3600;
        // At 110 kt, v ≈ 56.59 m/s and v² ≈ 3202; divided by g·r ≈ 29420 that gives ≈ 0.1088, so
        // the expected roll is about 6.2°.
        Assert.Equal(Math.Atan(v * v / (9.80665 * 3000)) * 180 / Math.PI, s.RollDeg, 6);
        Assert.Equal(0.0, s.PitchDeg);
    }
}
