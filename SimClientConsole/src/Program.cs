/*
 * Parses command-line flags into a FeedSettings, prints a short banner, then runs a FeedEngine
 * until Ctrl+C or, with --once, until the first snapshot that carries a state. Each Updated
 * snapshot prints the status and detail lines only when they change, plus one position and
 * attitude line whenever a state is present. A ManualResetEventSlim links the callbacks to the
 * main thread: the cancel handler or the once check sets it, Wait returns, and the engine is
 * stopped before the using declarations dispose it.
 */
using System;
using System.Globalization;
using System.Threading;
using SimClient;

/// The console version of the sim client; the windowed app uses the same engine.
internal class Program
{
    private static int Main(string[] args)
    {
        var settings = new FeedSettings();
        bool once = false;

        int i = 0;
        while (i < args.Length)
        {
            // Matching is case-insensitive, and unknown flags fall through the switch and are
            // skipped without error.
            switch (args[i].ToLowerInvariant())
            {
                case "-h" or "--help":
                    PrintHelp();
                    return 0;
                case "--source":
                {
                    // Next moves i onto the value, so the increment at the loop's end then lands
                    // on the following flag; a flag given as the last argument gets null.
                    string? v = Next(args, ref i);
                    // Unrecognised or missing source names set ManualSource to null, which the
                    // banner reports as auto-detect.
                    settings.ManualSource = v?.ToLowerInvariant() switch
                    {
                        "msfs" => SimKind.Msfs,
                        "xplane" or "x-plane" or "xp" => SimKind.XPlane,
                        "demo" => SimKind.Demo,
                        _ => null,
                    };
                    break;
                }
                case "--xplane-host":
                {
                    string? v = Next(args, ref i);
                    if (v != null)
                    {
                        settings.XPlaneHost = v;
                    }
                    break;
                }
                case "--att-hz":
                {
                    string? v = Next(args, ref i);
                    if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz))
                    {
                        // Out-of-range rates are clamped rather than rejected, so --att-hz 40
                        // gives 25 and --att-hz 0 gives 1; text that does not parse keeps the
                        // existing value.
                        settings.AttitudeHz = Math.Clamp(hz, 1, 25);
                    }
                    break;
                }
                case "--gps-hz":
                {
                    string? v = Next(args, ref i);
                    if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz))
                    {
                        settings.PositionHz = Math.Clamp(hz, 0.5, 25);
                    }
                    break;
                }
                case "--broadcast":
                    settings.AlsoBroadcast = true;
                    break;
                case "--name":
                {
                    string? v = Next(args, ref i);
                    if (v != null)
                    {
                        // Commas and line breaks are stripped so the name cannot add fields or
                        // lines to the text it is put into; if nothing is left after trimming, the
                        // existing name stays.
                        string safe = v.Replace(",", "").Replace("\r", "").Replace("\n", "").Trim();
                        if (safe.Length > 0)
                        {
                            settings.Name = safe;
                        }
                    }
                    break;
                }
                case "--once":
                    once = true;
                    break;
            }
            i++;
        }

        static string? Next(string[] a, ref int idx) =>
            idx + 1 < a.Length ? a[++idx] : null;

        Console.WriteLine("Flight Kneeboard — Sim Client");
        Console.WriteLine("  source     " + (settings.ManualSource?.ToString() ?? "auto-detect"));
        Console.WriteLine($"  attitude   {settings.AttitudeHz:0.#} Hz     position {settings.PositionHz:0.#} Hz");
        Console.WriteLine($"  discovery  UDP {Discovery.AnnouncePort} → unicast UDP {Sender.FeedPort}"
            + (settings.AlsoBroadcast ? "  (+ broadcast)" : ""));
        Console.WriteLine();

        using var engine = new FeedEngine(settings);
        using var done = new ManualResetEventSlim(false);

        // Starting both values at empty strings means the first snapshot prints any non-empty
        // status or detail.
        string? lastStatus = "";
        string? lastDetail = "";

        engine.Updated += snap =>
        {
            // A null Detail is treated as empty, so it neither prints nor counts as a change.
            string detail = snap.Detail ?? "";
            if (snap.Status != lastStatus || detail != lastDetail)
            {
                if (snap.Status != lastStatus)
                {
                    Console.WriteLine("  " + snap.Status);
                }
                if (detail.Length > 0 && detail != lastDetail)
                {
                    Console.WriteLine("    " + detail);
                }
                lastStatus = snap.Status;
                lastDetail = detail;
            }

            if (snap.HaveState)
            {
                SimState s = snap.State;
                // Altitude is converted from metres to feet and ground speed from m/s to knots, so
                // 100 m/s prints as 194 kt.
                Console.WriteLine(
                    $"  {s.LatitudeDeg,10:F5},{s.LongitudeDeg,11:F5}  {s.AltitudeMeters * 3.28084,6:F0} ft  "
                    + $"hdg {s.HeadingTrueDeg,5:F1}  pitch {s.PitchDeg,6:F1}  roll {s.RollDeg,6:F1}  {s.GroundSpeedMps * 1.94384,5:F0} kt  |  "
                    + $"att {snap.AttPerSec}/s  gps {snap.GpsPerSec}/s  →  {(snap.Peers.Count == 0 ? "no device discovered" : string.Join(", ", snap.Peers))}");
                if (once)
                {
                    done.Set();
                }
            }
        };

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process running, so the main thread can return from
            // Wait, call Stop and dispose the engine.
            e.Cancel = true;
            done.Set();
        };

        engine.Start();
        done.Wait();
        engine.Stop();

        Console.WriteLine();
        Console.WriteLine("stopped.");
        return 0;
    }

    private static void PrintHelp()
    {
        Console.WriteLine("""
            Flight Kneeboard — Sim Client (console)
            Feeds simulator position and attitude to Flight Kneeboard on the same
            network, far faster than FlightEvents' 1 Hz.

              --source <what>      msfs | xplane | demo   (omit to detect automatically)
              --xplane-host <ip>   where X-Plane is       (default 127.0.0.1)
              --att-hz <n>         attitude per second    (default 15, max 25)
              --gps-hz <n>         position per second    (default 5,  max 25)
              --broadcast          also send to 255.255.255.255
              --name <text>        name in the sentences  (default FlightKneeboard)
              --once               print one fix and exit (for testing)
              -h, --help           this

            The windowed version is FlightKneeboardSimClient — same engine, plus
            automatic simulator detection and start-with-Windows.
            """);
    }
}
