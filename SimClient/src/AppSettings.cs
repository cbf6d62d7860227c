using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimClient;

/// <summary>
/// Persisted user settings. Stored as JSON under
/// %APPDATA%\FlightKneeboard\simclient.json.
///
/// Everything is user-facing: the GUI edits these fields directly and the
/// headless CLI builds one from command-line flags, so there is exactly one
/// definition of "a configured feed" in the codebase.
/// </summary>
public sealed class AppSettings
{
    // ---- Feed ---------------------------------------------------------

    /// <summary>Aircraft source: "msfs", "xplane", "demo", or null/empty for auto-detect.</summary>
    public string? ManualSource { get; set; }

    /// <summary>Attitude (ATT) cadence in Hz. GDL90 core uses 15.</summary>
    public double AttitudeHz { get; set; } = 15.0;

    /// <summary>Position (GPS) cadence in Hz. The SIMPLE profile uses 5.</summary>
    public double PositionHz { get; set; } = 5.0;

    /// <summary>X-Plane host/IP. Only needed when X-Plane runs on another machine.</summary>
    public string XPlaneHost { get; set; } = "127.0.0.1";

    /// <summary>Also send the limited-broadcast address. Off by default (a
    /// guaranteed warning + IGMP join every second on VPNs, WSL and Hyper-V);
    /// turn it on only for networks that aren't routed.</summary>
    public bool AlsoBroadcast { get; set; } = false;

    /// <summary>Our app name, echoed in the beacon.</summary>
    public string Name { get; set; } = "FlightKneeboard";

    /// <summary>Start feeding as soon as the program is running, probing for
    /// a simulator every two seconds.</summary>
    public bool AutoStartFeed { get; set; } = true;

    /// <summary>The manual source as the engine's <see cref="SimKind"/>
    /// (None = auto-detect).</summary>
    [JsonIgnore]
    public SimKind? ManualSourceKind
    {
        get => ManualSource switch { "msfs" => SimKind.Msfs, "xplane" => SimKind.XPlane, "demo" => SimKind.Demo, _ => null };
        set => ManualSource = value switch { SimKind.Msfs => "msfs", SimKind.XPlane => "xplane", SimKind.Demo => "demo", _ => null };
    }

    public FeedSettings ToFeedSettings() => new()
    {
        ManualSource = ManualSourceKind,
        AttitudeHz = AttitudeHz,
        PositionHz = PositionHz,
        AlsoBroadcast = AlsoBroadcast,
        XPlaneHost = XPlaneHost,
        Name = Name,
    };

    // ---- Persistence ----------------------------------------------------

    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                                               Environment.SpecialFolderOption.DoNotVerify),
                     "FlightKneeboard", "simclient.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
                if (loaded != null) return loaded.Sanitised();
            }
        }
        catch (Exception) { /* corrupt file — start fresh */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, SettingsPath, overwrite: true);
        }
        catch (Exception) { /* read-only home dir: run without persistence */ }
    }

    private AppSettings Sanitised()
    {
        AttitudeHz = Math.Clamp(AttitudeHz, 1.0, 25.0);
        PositionHz = Math.Clamp(PositionHz, 0.5, 25.0);
        // GDL90 strings are ASCII-consumed: a corrupt settings file must not
        // smuggle separators into the beacon.
        if (string.IsNullOrWhiteSpace(XPlaneHost)) XPlaneHost = "127.0.0.1";
        Name = (Name ?? "FlightKneeboard").Replace(",", "").Replace("\r", "").Replace("\n", "").Trim();
        if (Name.Length == 0) Name = "FlightKneeboard";
        return this;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
