/*
 * Drives the main window on Avalonia's headless platform. One test checks that a demo feed fills
 * the telemetry and that each control writes its setting back at once. The other checks that the
 * start-at-login box writes and deletes the autostart entry under the temporary config folder, and
 * reports a failure as text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SimClient.App;

[assembly: AvaloniaTestApplication(typeof(SimClient.Tests.WindowTests))]

namespace SimClient.Tests;

[Collection("udp")]
public class WindowTests
{
    /// <summary>
    /// The assembly attribute names this class, so the headless test runner builds the app from
    /// this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SimClient.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Queued dispatcher jobs are run before each check, so updates posted to the UI thread reach
    /// the controls while the test waits.
    /// </summary>
    private static void Pump(Func<bool> until)
    {
        Wait.Until(() => { Dispatcher.UIThread.RunJobs(); return until(); });
    }

    [AvaloniaFact]
    public void DemoFillsTheTelemetryAndEverySettingIsSavedAndApplied()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;   // "2,500 ft"
        // Saved before the window is built, so the window starts on the demo source.
        new AppSettings { ManualSourceKind = SimKind.Demo }.Save();
        var window = new MainWindow();
        window.Show();
        // The text blocks are collected once. Shows reads their current Text, so it sees later
        // updates only if these same blocks stay in the tree.
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().ToList();
        bool Shows(string text) => texts.Any(t => t.Text == text);

        Pump(() => Shows("2,500 ft"));
        Assert.True(Shows("110 kt"));
        Assert.True(Shows("Demo (no simulator)"));
        Assert.True(Shows("none found"));

        var source = window.GetLogicalDescendants().OfType<ComboBox>().Single();
        Assert.Equal(3, source.SelectedIndex);
        source.SelectedIndex = 1;
        // No save call is made: changing the selection alone must have written the setting.
        Assert.Equal(SimKind.Msfs, AppSettings.Load().ManualSourceKind);
        Pump(() => texts.Any(t => t.Text?.Contains("needs Windows") == true));
        Assert.True(Shows("—"));

        // The first box is taken as the attitude rate and the second as the position rate, and the
        // last check box as the extra broadcast option.
        var rates = window.GetLogicalDescendants().OfType<NumericUpDown>().ToList();
        rates[0].Value = 20;
        rates[1].Value = 2.5m;
        window.GetLogicalDescendants().OfType<CheckBox>().Last().IsChecked = true;
        var saved = AppSettings.Load();
        Assert.Equal((20.0, 2.5, true), (saved.AttitudeHz, saved.PositionHz, saved.AlsoBroadcast));

        window.Close();
    }

    [AvaloniaFact]
    public void StartAtLoginWritesAndRemovesTheAutostartEntry()
    {
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "FlightKneeboardSimClient.desktop");
        // Null means success; on failure the method returns a message, as the end of this test
        // shows.
        Assert.Null(StartupRegistration.SetEnabled(true));
        Assert.True(StartupRegistration.IsEnabled());
        Assert.Contains("--minimized", File.ReadAllText(entry));

        var window = new MainWindow();
        var box = window.GetLogicalDescendants().OfType<CheckBox>().First();
        // The box reflects the entry on disk when the window is built.
        Assert.True(box.IsChecked);   // the entry's real state at start
        box.IsChecked = false;
        Assert.False(File.Exists(entry));
        window.Close();

        // a file where the folder should be: the reason comes back
        var folder = Path.GetDirectoryName(entry)!;
        // A non-recursive delete works here because the entry was removed above. The file written
        // in its place stops the folder from being created, and the finally removes that file so
        // the temporary folder can still be deleted.
        Directory.Delete(folder);
        File.WriteAllText(folder, "");
        try { Assert.Contains("Could not", StartupRegistration.SetEnabled(true)); }
        finally { File.Delete(folder); }
    }
}
