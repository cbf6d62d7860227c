using System.Diagnostics;

namespace SimClient.Sources;

/// <summary>
/// A synthetic flight for trying the feed without a simulator: the aircraft
/// flies a steady right-hand circle round a centre point at constant altitude
/// and speed, heading along the circle and banked as a coordinated turn of
/// that radius needs. Its state is worked out from the time since Start.
/// </summary>
public sealed class DemoSource : ISimSource
{
    private const double EarthRadiusM = 6_371_000.0;
    private const double Gravity = 9.80665;

    private readonly double _centreLat, _centreLon, _altitudeM, _speedMps, _radiusM;
    private Stopwatch? _clock;

    public DemoSource(double centreLatDeg, double centreLonDeg, double altitudeFt, double groundSpeedKt, double radiusM)
    {
        _centreLat = centreLatDeg;
        _centreLon = centreLonDeg;
        _altitudeM = altitudeFt * 0.3048;
        _speedMps = groundSpeedKt * 1852.0 / 3600.0;
        _radiusM = radiusM;
    }

    public string Name => "Demo";
    public bool IsConnected => _clock != null;
    public string? LastError => null;

    public void Start() => _clock = Stopwatch.StartNew();

    public bool TryGetState(out SimState state)
    {
        if (_clock == null) { state = SimState.Zero; return false; }

        // bearing of the aircraft from the centre, growing clockwise
        double bearing = _speedMps / _radiusM * _clock.Elapsed.TotalSeconds;
        double north = _radiusM * Math.Cos(bearing), east = _radiusM * Math.Sin(bearing);
        double lat = _centreLat + north / EarthRadiusM * 180.0 / Math.PI;
        double lon = _centreLon + east / (EarthRadiusM * Math.Cos(_centreLat * Math.PI / 180.0)) * 180.0 / Math.PI;
        double heading = Sentences.Norm360(bearing * 180.0 / Math.PI + 90.0);
        double bank = Math.Atan(_speedMps * _speedMps / (Gravity * _radiusM)) * 180.0 / Math.PI;

        state = new SimState(lat, lon, _altitudeM, heading, _speedMps, heading, 0.0, bank);
        return true;
    }

    public void Dispose() => _clock = null;
}
