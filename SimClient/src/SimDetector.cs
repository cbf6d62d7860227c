using System.Diagnostics;

namespace SimClient;

/// <summary>Which simulator is running now, judged by its process.</summary>
public static class SimDetector
{
    public static SimKind Detect()
    {
        var found = SimKind.None;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                string name;
                try { name = p.ProcessName; }
                catch (InvalidOperationException) { continue; }   // exited meanwhile

                if (name.Equals("FlightSimulator", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("FlightSimulator2024", StringComparison.OrdinalIgnoreCase))
                    found = SimKind.Msfs;
                else if (found == SimKind.None && name.StartsWith("X-Plane", StringComparison.OrdinalIgnoreCase))
                    found = SimKind.XPlane;
            }
        }
        return found;
    }

    public static string Describe(SimKind kind) => kind switch
    {
        SimKind.Msfs => "Microsoft Flight Simulator",
        SimKind.XPlane => "X-Plane",
        SimKind.Demo => "Demo (no simulator)",
        _ => "No simulator running",
    };
}
