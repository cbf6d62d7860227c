/*
 * Builds the desktop app's Avalonia shell and its single window entirely in code, with no markup.
 * App adds the dark Fluent theme and creates MainWindow. If a screenshot path is set, it captures
 * the window a few seconds after opening and then shuts down. MainWindow loads AppSettings and
 * builds one FeedEngine from them, then lays out the status, telemetry, network and settings
 * cards. Engine updates are posted to the UI dispatcher and drawn by Render. Each settings control
 * changes the shared _settings and calls ApplySettings, which saves them and hands the engine a
 * fresh FeedSettings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace SimClient.App;

// ---------------------------------------------------------------------
// Application shell
// ---------------------------------------------------------------------

public class App : Application
{
    public override void Initialize()
    {
        // The theme is added here, before OnFrameworkInitializationCompleted constructs any
        // window.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            // Set before the window becomes MainWindow, so on Windows it opens minimised rather
            // than being minimised after showing. X11 maps a window normal whatever was set
            // before, so there it is minimised again once open.
            if (Program.StartMinimised) window.WindowState = WindowState.Minimized;
            if (Program.StartMinimised && !OperatingSystem.IsWindows())
                window.Opened += (_, _) => { window.WindowState = WindowState.Normal; window.WindowState = WindowState.Minimized; };
            desktop.MainWindow = window;
            // Closing the window ends the app, and that close also runs MainWindow's Closing
            // handler, which saves settings and disposes the engine.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // The property pattern binds shot only when the path is non-null, so normal runs never
            // attach this handler.
            if (Program.ScreenshotPath is { } shot)
            {
                window.Opened += async (_, _) =>
                {
                    // After the wait, the capture shows whatever status and telemetry the engine
                    // has pushed in the first four seconds.
                    await Task.Delay(4000);
                    // A failed capture is written to stderr, but the app still shuts down below,
                    // so a screenshot run never stays open.
                    try { window.CaptureTo(shot); }
                    catch (Exception ex) { Console.Error.WriteLine($"capture failed: {ex}"); }
                    desktop.Shutdown();
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}

// ---------------------------------------------------------------------
// Main window
// ---------------------------------------------------------------------

public class MainWindow : Window
{
    /// <summary>
    /// Created once per window and never replaced; only its Settings property is swapped when the
    /// user changes something.
    /// </summary>
    private readonly FeedEngine _engine;
    /// <summary>
    /// The single mutable settings object that every handler edits in place before calling
    /// ApplySettings.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// True only while the constructor runs, so the source and checkbox handlers ignore events
    /// raised by setting their initial values.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// These controls are created before BuildUi because the card builders place these same
    /// instances, and Render later updates them by field.
    /// </summary>
    private readonly Ellipse _dot;
    private readonly TextBlock _status, _simName, _detail;
    private readonly TextBlock _position, _altitude, _speed, _heading, _attitude, _devices, _rates;

    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#0b1220"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#141d2f"));
    private static readonly IBrush Line = new SolidColorBrush(Color.Parse("#22304a"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#e6edf7"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#93a4bd"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#4ade80"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#fbbf24"));
    private static readonly IBrush Red   = new SolidColorBrush(Color.Parse("#f87171"));
    private static readonly FontFamily Mono = FontFamily.Parse("Consolas,Menlo,DejaVu Sans Mono,monospace");

    public MainWindow()
    {
        _loading = true;

        _dot = new Ellipse { Width = 10, Height = 10, Fill = Muted };
        _status = new TextBlock { Text = "Starting…", Foreground = Text, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        _simName = new TextBlock { Text = "—", Foreground = Muted, FontSize = 12 };
        _detail = new TextBlock { Foreground = Amber, FontSize = 11, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };

        _position = new TextBlock();
        _altitude = new TextBlock();
        _speed = new TextBlock();
        _heading = new TextBlock();
        _attitude = new TextBlock();
        _devices = new TextBlock();
        _rates = new TextBlock();

        // Loaded before the engine is built so the engine starts with the saved rates, source and
        // broadcast choice.
        _settings = AppSettings.Load();
        _engine = new FeedEngine(_settings.ToFeedSettings());

        Title = "Flight Kneeboard — Sim Client";
        Width = 480;
        Height = 720;
        MinWidth = 420;
        MinHeight = 560;
        Background = Bg;
        // BuildUi reads _settings to seed the combo box, spinners and checkboxes, so it must run
        // after Load.
        Content = BuildUi();

        _loading = false;
        // Subscribed only after the controls exist, so an early update never renders into an
        // unbuilt layout.
        _engine.Updated += OnEngineUpdate;

        if (_settings.AutoStartFeed)
        {
            // A start failure is shown in the status card instead of escaping the constructor, so
            // the window still opens.
            try { _engine.Start(); }
            catch (Exception ex) { _status.Text = "Could not start"; _detail.Text = ex.Message; _detail.IsVisible = true; }
        }

        Closing += (_, _) =>
        {
            _settings.Save();
            _engine.Dispose();
        };
    }

    // ------------------------------------------------------------- layout

    private Control BuildUi()
    {
        var root = new StackPanel { Spacing = 12, Margin = new Thickness(16), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Stretch };

        root.Children.Add(Header());
        root.Children.Add(StatusCard());
        root.Children.Add(TelemetryCard());
        root.Children.Add(NetworkCard());
        root.Children.Add(SettingsCard());

        // Horizontal scrolling is disabled so that long wrapping text wraps to the window width
        // instead of widening the content.
        return new ScrollViewer { Background = Bg, Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private Control Header()
    {
        var header = new StackPanel { Spacing = 2 };
        header.Children.Add(new TextBlock { Text = "Flight Kneeboard", Foreground = Text, FontSize = 20, FontWeight = FontWeight.Bold });
        header.Children.Add(new TextBlock { Text = "Sim Client", Foreground = Muted, FontSize = 12, LetterSpacing = 2 });
        return header;
    }

    private Control StatusCard()
    {
        var panel = new DockPanel();
        // The top alignment and 5px top margin keep the dot level with the first status line when
        // that text wraps to several lines.
        var dotHolder = new Border { Child = _dot, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 10, 0) };
        DockPanel.SetDock(dotHolder, Dock.Left);
        panel.Children.Add(dotHolder);

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(_status);
        text.Children.Add(_simName);
        text.Children.Add(_detail);
        panel.Children.Add(text);

        return Section(panel);
    }

    private Control TelemetryCard()
    {
        var rows = new StackPanel { Spacing = 0 };
        rows.Children.Add(TelemetryRow("POSITION", _position));
        rows.Children.Add(Divider());
        rows.Children.Add(TelemetryRow("ALTITUDE", _altitude));
        rows.Children.Add(Divider());
        rows.Children.Add(TelemetryRow("GROUND SPEED", _speed));
        rows.Children.Add(Divider());
        rows.Children.Add(TelemetryRow("HEADING", _heading));
        rows.Children.Add(Divider());
        rows.Children.Add(TelemetryRow("PITCH / ROLL", _attitude));
        return Section(rows);
    }

    private Control NetworkCard()
    {
        var rows = new StackPanel { Spacing = 0 };
        rows.Children.Add(TelemetryRow("DEVICES", _devices));
        rows.Children.Add(Divider());
        rows.Children.Add(TelemetryRow("SENDING", _rates));
        return Section(rows);
    }

    /// <summary>
    /// Restyles the given TextBlock and resets it to "—". Each value block can be passed here only
    /// once, because a control can have only one parent.
    /// </summary>
    private Control TelemetryRow(string label, TextBlock value)
    {
        value.Foreground = Text;
        value.FontSize = 15;
        value.FontFamily = Mono;
        value.Text = "—";
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.TextAlignment = TextAlignment.Right;
        value.TextWrapping = TextWrapping.Wrap;

        var row = new DockPanel { Margin = new Thickness(0, 9, 0, 9) };
        var l = new TextBlock { Text = label, Foreground = Muted, FontSize = 10, LetterSpacing = 1, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        // Added last so it takes the space DockPanel leaves after the left-docked label, with its
        // text right-aligned.
        row.Children.Add(value);
        return row;
    }

    private static Control Divider() => new Border { Height = 1, Background = Line };

    private static Control Section(Control child) => new Border
    {
        Background = Card,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 10, 14, 10),
        Child = child,
    };

    private Control SettingsCard()
    {
        var rows = new StackPanel { Spacing = 10 };
        rows.Children.Add(new TextBlock { Text = "SETTINGS", Foreground = Muted, FontSize = 10, LetterSpacing = 1 });

        // Source -----------------------------------------------------------
        ComboBox source = new()
        {
            ItemsSource = new[] { "Detect automatically", "Microsoft Flight Simulator", "X-Plane", "Demo (no simulator)" },
            SelectedIndex = _settings.ManualSourceKind switch
            {
                SimKind.Msfs => 1,
                SimKind.XPlane => 2,
                SimKind.Demo => 3,
                _ => 0,
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // This mapping must mirror the SelectedIndex switch above. Index 0, or -1 when nothing is
        // selected, becomes null, which means detect automatically.
        source.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            _settings.ManualSourceKind = source.SelectedIndex switch
            {
                1 => SimKind.Msfs,
                2 => SimKind.XPlane,
                3 => SimKind.Demo,
                _ => null,
            };
            ApplySettings();
        };
        rows.Children.Add(Labelled("Source", source));

        // Rates ------------------------------------------------------------
        var att = Spinner(_settings.AttitudeHz, 1, 25, 1, "0", v => { _settings.AttitudeHz = v; ApplySettings(); });
        // Position allows half-hertz steps from 0.5. With format "0.#", 2.5 shows as "2.5" and 2
        // shows as "2".
        var pos = Spinner(_settings.PositionHz, 0.5, 25, 0.5, "0.#", v => { _settings.PositionHz = v; ApplySettings(); });
        // Two equal star columns with a fixed 8px gap column between them.
        var rates = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        var attLabelled = Labelled("Attitude Hz", att);
        var posLabelled = Labelled("Position Hz", pos);
        Grid.SetColumn(attLabelled, 0);
        Grid.SetColumn(posLabelled, 2);
        rates.Children.Add(attLabelled);
        rates.Children.Add(posLabelled);
        rows.Children.Add(rates);
        rows.Children.Add(new TextBlock
        {
            Text = "The app smooths anything above about 12 Hz, so 15 is already past the point of diminishing returns. FlightEvents sends 1.",
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });

        // Start at login ----------------------------------------------------
        var startup = new CheckBox
        {
            Content = OperatingSystem.IsWindows() ? "Start when Windows starts" : "Start when I log in",
            Foreground = Text,
            IsChecked = StartupRegistration.IsEnabled(),
            IsEnabled = StartupRegistration.IsSupported,
        };
        var startupNote = new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Text = "Launches minimized and begins feeding as soon as a simulator appears." };
        startup.IsCheckedChanged += (_, _) =>
        {
            if (_loading) return;
            // SetEnabled returns null on success or a reason string on failure. On failure the
            // reason replaces the note in red, and the box is reset to the actual registration
            // state. If that reset changes the value, this handler runs again.
            if (StartupRegistration.SetEnabled(startup.IsChecked == true) is { } why)
            {
                startupNote.Text = why;
                startupNote.Foreground = Red;
                startup.IsChecked = StartupRegistration.IsEnabled();
            }
        };
        rows.Children.Add(startup);
        rows.Children.Add(startupNote);

        // Broadcast ---------------------------------------------------------
        var broadcast = new CheckBox { Content = "Also broadcast to the whole network", Foreground = Text, IsChecked = _settings.AlsoBroadcast };
        // Unlike the spinners, this saves and re-applies on every toggle, guarded by _loading.
        broadcast.IsCheckedChanged += (_, _) => { if (!_loading) { _settings.AlsoBroadcast = broadcast.IsChecked == true; ApplySettings(); } };
        rows.Children.Add(broadcast);
        rows.Children.Add(new TextBlock
        {
            Text = "Only needed for a device that never announces itself. Broadcast is lossy at these rates; anything discovered is sent to directly.",
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });

        return Section(rows);
    }

    private static Control Labelled(string label, Control control)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11 });
        p.Children.Add(control);
        return p;
    }

    private static NumericUpDown Spinner(double value, double min, double max, double step, string format, Action<double> onChange)
    {
        // NumericUpDown works in decimal, so the double settings and limits are converted in and
        // converted back in the handler.
        var n = new NumericUpDown
        {
            Value = (decimal)value,
            Minimum = (decimal)min,
            Maximum = (decimal)max,
            Increment = (decimal)step,
            FormatString = format,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // NewValue is null when the field is cleared. That case is skipped, so the setting keeps
        // its last value.
        n.ValueChanged += (_, e) => { if (e.NewValue is { } v) onChange((double)v); };
        return n;
    }

    private void ApplySettings()
    {
        // Every change is saved at once, and the engine gets a new FeedSettings instance rather
        // than a mutated one.
        _settings.Save();
        _engine.Settings = _settings.ToFeedSettings();
    }

    // ------------------------------------------------------------ capture

    /// <summary>Render the window as it currently appears to an image file.</summary>
    public void CaptureTo(string path)
    {
        // Measure and Arrange use the window's Width and Height, so a capture taken while
        // minimised still lays out at full size, 480×720 by default.
        var size = new Size(Width, Height);
        var content = (Content as Control)!;
        content.Measure(size);
        content.Arrange(new Rect(0, 0, Width, Height));

        // At 96 DPI one pixel equals one layout unit. The cast truncates fractional sizes, so
        // 480.7 becomes 480 pixels.
        var bitmap = new RenderTargetBitmap(new PixelSize((int)Width, (int)Height), new Vector(96, 96));
        bitmap.Render(content);
        using var stream = File.Create(path);
        bitmap.Save(stream);
    }

    // ----------------------------------------------------------- updating

    private void OnEngineUpdate(FeedSnapshot s)
    {
        // Post queues Render on the UI thread whatever thread raised Updated, because controls may
        // only be touched there.
        Dispatcher.UIThread.Post(() => Render(s));
    }

    private void Render(FeedSnapshot s)
    {
        _status.Text = s.Status;
        _simName.Text = SimDetector.Describe(s.Sim);
        _detail.Text = s.Detail ?? "";
        _detail.IsVisible = !string.IsNullOrWhiteSpace(s.Detail);

        // Green needs both a state and at least one device. With no simulator the dot is muted. A
        // detected simulator that still lacks state or devices shows amber.
        _dot.Fill = s.HaveState && s.Peers.Count > 0 ? Green
                  : s.Sim == SimKind.None ? Muted
                  : Amber;

        if (s.HaveState)
        {
            var st = s.State;
            _position.Text = $"{st.LatitudeDeg:F5}   {st.LongitudeDeg:F5}";
            // Metres to feet with a grouped integer: 1000 m gives 3280.84, shown as "3,281 ft" in
            // an English culture.
            _altitude.Text = $"{st.AltitudeMeters * 3.28084:N0} ft";
            // Metres per second to knots: 100 m/s gives 194.384, shown as "194 kt".
            _speed.Text = $"{st.GroundSpeedMps * 1.94384:N0} kt";
            // The modulo catches rounding up at the wrap: 359.6 rounds to 360 and becomes 0, shown
            // as "000". The "000" format pads 5 to "005".
            _heading.Text = $"{(int)Math.Round(Sentences.Norm360(st.HeadingTrueDeg)) % 360:000}° T";
            // The three-section format prints an explicit sign: 2.5 gives "+2.5", -1 gives "-1.0"
            // and 0 gives "0.0".
            _attitude.Text = $"{st.PitchDeg:+0.0;-0.0;0.0}°   /   {st.RollDeg:+0.0;-0.0;0.0}°";
        }
        else
        {
            // One chained assignment clears all five telemetry rows when there is no state.
            _position.Text = _altitude.Text = _speed.Text = _heading.Text = _attitude.Text = "—";
        }

        // Device entries are joined with two spaces, and TelemetryRow's wrapping lets a long list
        // flow onto more lines.
        _devices.Text = s.Peers.Count == 0 ? "none found" : string.Join("  ", s.Peers);
        // The rates are hidden without state, because the per-second counts only mean something
        // once data is flowing.
        _rates.Text = s.HaveState ? $"{s.AttPerSec} att/s   {s.GpsPerSec} pos/s" : "—";
    }
}
