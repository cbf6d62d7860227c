using SimClient;

namespace SimClient.Tests;

[Collection("udp")]
public class AppSettingsTests
{
    private readonly TempConfig _config;

    public AppSettingsTests(TempConfig config) => _config = config;

    private static void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsPath)!);
        File.WriteAllText(AppSettings.SettingsPath, json);
    }

    [Fact]
    public void SavedSettingsComeBackAtTheNextLoadEvenInANewConfigFolder()
    {
        var fresh = Path.Combine(_config.Dir, "not-yet-made");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fresh);
        try
        {
            var s = new AppSettings { ManualSourceKind = SimKind.XPlane, AttitudeHz = 7, PositionHz = 2.5, AlsoBroadcast = true };
            s.Save();
            Assert.True(File.Exists(Path.Combine(fresh, "FlightKneeboard", "simclient.json")));
            var back = AppSettings.Load();
            Assert.Equal(SimKind.XPlane, back.ManualSourceKind);
            Assert.Equal(7, back.AttitudeHz);
            Assert.Equal(2.5, back.PositionHz);
            Assert.True(back.AlsoBroadcast);
            Assert.Equal(SimKind.XPlane, back.ToFeedSettings().ManualSource);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config.Dir); }
    }

    [Fact]
    public void ACorruptFileFallsBackToDefaults()
    {
        Write("{ not json");
        var s = AppSettings.Load();
        Assert.Null(s.ManualSourceKind);
        Assert.Equal(15.0, s.AttitudeHz);
    }

    [Fact]
    public void OutOfRangeValuesAreClamped()
    {
        Write("""{"AttitudeHz":99,"PositionHz":0,"XPlaneHost":" ","Name":"A,B\n"}""");
        var s = AppSettings.Load();
        Assert.Equal(25.0, s.AttitudeHz);
        Assert.Equal(0.5, s.PositionHz);
        Assert.Equal("127.0.0.1", s.XPlaneHost);
        Assert.Equal("AB", s.Name);
    }
}
