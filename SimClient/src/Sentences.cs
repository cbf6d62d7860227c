using System.Globalization;

namespace SimClient;

/// <summary>
/// The text sentences a device reads, one per line, always in the invariant
/// culture:
/// <c>XGPS&lt;name&gt;,&lt;lon&gt;,&lt;lat&gt;,&lt;alt m MSL&gt;,&lt;track °T&gt;,&lt;ground speed m/s&gt;</c>
/// and <c>XATT&lt;name&gt;,&lt;true heading&gt;,&lt;pitch&gt;,&lt;roll&gt;</c>.
/// </summary>
public static class Sentences
{
    /// <summary>Any angle folded into 0..360.</summary>
    public static double Norm360(double deg)
    {
        var d = deg % 360.0;
        if (d < 0) d += 360.0;
        return d == 0 ? 0 : d;   // never "-0"
    }

    public static string XGps(string name, SimState s) => string.Create(CultureInfo.InvariantCulture,
        $"XGPS{name},{s.LongitudeDeg:F6},{s.LatitudeDeg:F6},{s.AltitudeMeters:F1},{Norm360(s.GroundTrackDeg):F2},{s.GroundSpeedMps:F2}");

    public static string XAtt(string name, SimState s) => string.Create(CultureInfo.InvariantCulture,
        $"XATT{name},{Norm360(s.HeadingTrueDeg):F2},{s.PitchDeg:F2},{s.RollDeg:F2}");

    /// <summary>The fix a simulator reports before an aircraft is placed.</summary>
    public static bool IsIgnorableFix(SimState s) => s.LatitudeDeg == 0 && s.LongitudeDeg == 0;
}
