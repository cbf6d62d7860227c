using System.Globalization;
using SimClient;

namespace SimClient.Tests;

public class SentencesTests
{
    /// <summary>
    /// The SimState fields run latitude, longitude, altitude, track, ground speed, heading, pitch,
    /// roll, so here track is -10 and heading is 370.
    /// </summary>
    private static readonly SimState S = new(47.5, -122.25, 762.0, -10.0, 56.5, 370.0, 2.5, -3.25);

    [Fact]
    public void WireFormatIsInvariantWhateverTheCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Under de-DE, default formatting would write decimal commas, and these strings must
            // keep dots. The track of -10 comes out as 350.00 and the heading of 370 as 10.00 in
            // XATT.
            Assert.Equal("XGPSPad,-122.250000,47.500000,762.0,350.00,56.50", Sentences.XGps("Pad", S));
            Assert.Equal("XATTPad,10.00,2.50,-3.25", Sentences.XAtt("Pad", S));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    /// <summary>
    /// Comparing round-trip strings tells -0 from 0, so -360 must fold to a positive zero.
    /// </summary>
    [Theory]
    [InlineData(-90.0, 270.0)]
    [InlineData(-360.0, 0.0)]
    [InlineData(359.5, 359.5)]
    public void Norm360FoldsIntoOneTurn(double deg, double expected) =>
        Assert.Equal(expected.ToString("R"), Sentences.Norm360(deg).ToString("R"));

    [Fact]
    public void OnlyTheUnplacedFixIsIgnorable()
    {
        Assert.True(Sentences.IsIgnorableFix(SimState.Zero));
        // A fix on the equator alone, or on the prime meridian alone, still counts; only the
        // all-zero state is dropped.
        Assert.False(Sentences.IsIgnorableFix(S with { LatitudeDeg = 0 }));
        Assert.False(Sentences.IsIgnorableFix(S with { LongitudeDeg = 0 }));
    }
}
