namespace SimClient;

/// <summary>
/// One sample of the aircraft: where it is, how it moves, how it sits.
/// Angles in degrees (pitch nose up +, roll right wing down +), altitude in
/// metres MSL, ground speed in m/s.
/// </summary>
public readonly record struct SimState(
    double LatitudeDeg,
    double LongitudeDeg,
    double AltitudeMeters,
    double GroundTrackDeg,
    double GroundSpeedMps,
    double HeadingTrueDeg,
    double PitchDeg,
    double RollDeg)
{
    public static readonly SimState Zero = default;
}
