using Avalonia;

namespace SimClient.App;

/// <summary>
/// Starts the window. <c>--minimized</c> (what the start-at-login entry
/// passes) opens it minimised; <c>--screenshot &lt;path&gt;</c> saves a PNG of
/// the window four seconds after it opens, then exits.
/// </summary>
public static class Program
{
    public static bool StartMinimised { get; private set; }
    public static string? ScreenshotPath { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--minimized") StartMinimised = true;
            else if (args[i] == "--screenshot" && i + 1 < args.Length) ScreenshotPath = args[++i];
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
