using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimClient.Sources;

namespace SimClient;

/// <summary>
/// One configured feed, mutable at runtime: live setting changes apply on the
/// next tick (and since SimConnect allows only one consumer process-wide,
/// switching simulators goes through here too). Both the GUI and the headless
/// CLI run this exact object, so there is a single source-management code
/// path: probe → connect → emit → tear down.
/// </summary>
public sealed class FeedSettings
{
    /// <summary>null = auto-detect every tick (a sim can start while feeding).</summary>
    public SimKind? ManualSource { get; set; }
    public double AttitudeHz { get; set; } = 15.0;
    public double PositionHz { get; set; } = 5.0;
    public bool AlsoBroadcast { get; set; } = false;
    public string XPlaneHost { get; set; } = "127.0.0.1";
    public string Name { get; set; } = "FlightKneeboard";

    public FeedSettings Clone() => new()
    {
        ManualSource = ManualSource,
        AttitudeHz = AttitudeHz,
        PositionHz = PositionHz,
        AlsoBroadcast = AlsoBroadcast,
        XPlaneHost = XPlaneHost,
        Name = Name,
    };
}

public sealed class FeedEngine : IDisposable
{
    private readonly object _gate = new();
    private FeedSettings _settings;
    private string _status = "Stopped";

    private Discovery? _discovery;
    private Sender? _sender;
    private ISimSource? _source;
    private SimKind _activeKind = SimKind.None;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _startError;

    /// <summary>Fires at ~4 Hz from the feed thread. Marshal with the
    /// SynchronizationContext captured by whoever subscribes.</summary>
    public event Action<FeedSnapshot>? Updated;

    public bool IsRunning { get; private set; }

    public FeedEngine(FeedSettings? settings = null)
    {
        _settings = settings ?? new FeedSettings();
    }

    public FeedSettings Settings
    {
        get { lock (_gate) return _settings.Clone(); }
        set
        {
            bool changedSource;
            lock (_gate)
            {
                // Only SOURCE-selection changes need the callback to reinit the
                // source; cadence changes apply on the next tick.
                changedSource = _settings.ManualSource != value.ManualSource ||
                                _settings.XPlaneHost != value.XPlaneHost;
                _settings = value.Clone();
                if (_sender != null) _sender.AlsoBroadcast = _settings.AlsoBroadcast;
            }
            // Flagged rather than acted on here: the loop owns the source.
            if (changedSource && IsRunning) RequestSourceRebuild();
        }
    }

    private void RequestSourceRebuild() => _rebuildRequested = true;
    private volatile bool _rebuildRequested;

    public void Start()
    {
        if (IsRunning) return;
        var s = Settings;

        // Every setup step can fail for environmental reasons, and a throw on
        // the UI thread kills the window with an exception dialog. A second
        // copy of this program on the machine already owns port 63093 — the
        // common case for testers flipping between app versions — so this is a
        // normal condition to report, not a crash. Stay open and say so.
        try
        {
            _cts = new CancellationTokenSource();
            _discovery = new Discovery();
            _discovery.Start();
            _sender = new Sender(_discovery, s.AlsoBroadcast);
        }
        catch (Exception ex)
        {
            _startError =
                "Could not open the network ports: " + ex.Message +
                ". Another copy of this program, or another EFB, may already be running.";
            _status = "Network unavailable";
            try { _discovery?.Dispose(); } catch { }
            try { _sender?.Dispose(); } catch { }
            _discovery = null;
            _sender = null;
            _cts?.Dispose();
            _cts = null;
            Publish(SimState.Zero, false, 0, 0);   // surfaces the error in the UI
            return;
        }

        IsRunning = true;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        _cts?.Cancel();
        bool loopExited = false;
        try { loopExited = _loop?.Wait(TimeSpan.FromSeconds(3)) ?? true; } catch { loopExited = true; } // faulted: exited too
        DisposeSource();

        // The shared Discovery/Sender must NOT be disposed while RunAsync might
        // still touch them → use-after-dispose. Release them only once the loop
        // is known to have exited.
        if (loopExited)
        {
            _sender?.Dispose(); _sender = null;
            _discovery?.Dispose(); _discovery = null;
            _cts?.Dispose(); _cts = null;
        }
        else
        {
            var (sender, discovery, cts) = (_sender, _discovery, _cts);
            _loop?.ContinueWith(_ => { sender?.Dispose(); discovery?.Dispose(); cts?.Dispose(); });
        }
        _loop = null;
        _activeKind = SimKind.None;
        _status = "Stopped";
        Publish(default, false, 0, 0);
    }

    // --- the loop -------------------------------------------------------

    private async Task RunAsync(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        double nextAtt = 0, nextGps = 0, nextUi = 0, nextDetect = 0;
        int attCount = 0, gpsCount = 0, attPerSec = 0, gpsPerSec = 0;
        double windowStart = 0;
        var lines = new List<string>(2);

        while (!ct.IsCancellationRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            var settings = Settings;

            // Re-detect while feeding so a sim started mid-session is picked up.
            if (now >= nextDetect || _rebuildRequested)
            {
                nextDetect = now + 2.0;
                var want = settings.ManualSource ?? SimDetector.Detect();
                if (want != _activeKind || _rebuildRequested)
                {
                    _rebuildRequested = false;
                    SwitchSource(want, settings);
                }
            }

            double attStep = 1.0 / Math.Max(0.1, settings.AttitudeHz);
            double gpsStep = 1.0 / Math.Max(0.1, settings.PositionHz);
            if (nextAtt < now - attStep) nextAtt = now;   // resume cleanly after a stall
            if (nextGps < now - gpsStep) nextGps = now;

            bool haveState = false;
            var state = SimState.Zero;
            var src = _source;
            if (src != null) haveState = src.TryGetState(out state);

            if (haveState && _sender != null)
            {
                lines.Clear();
                if (now >= nextAtt)
                {
                    // Slip by whole intervals only.
                    nextAtt += attStep;
                    lines.Add(Sentences.XAtt(settings.Name, state));
                    attCount++;
                }
                if (now >= nextGps)
                {
                    nextGps += gpsStep;
                    if (!Sentences.IsIgnorableFix(state))
                    {
                        lines.Add(Sentences.XGps(settings.Name, state));
                        gpsCount++;
                    }
                }
                if (lines.Count > 0)
                    _sender.Send(string.Join("\n", lines) + "\n");
            }

            // 1 Hz rolling counter window for the display.
            if (now - windowStart >= 1.0)
            {
                attPerSec = attCount; gpsPerSec = gpsCount;
                attCount = 0; gpsCount = 0;
                windowStart = now;
            }

            if (now >= nextUi)
            {
                nextUi = now + 0.25;                 // 4 Hz display/peer refresh
                _status = BuildStatus(haveState);
                Publish(state, haveState, attPerSec, gpsPerSec);
            }

            double untilNext = Math.Min(nextAtt, nextGps) - clock.Elapsed.TotalSeconds;
            double pace = haveState ? Math.Clamp(untilNext, 0.001, 0.05) : 0.05;
            try { await Task.Delay(TimeSpan.FromSeconds(pace), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private string BuildStatus(bool haveState)
    {
        if (_activeKind == SimKind.None)
            return "Waiting for a simulator to start…";
        if (!haveState)
            return _activeKind switch
            {
                SimKind.Msfs   => "Flight Simulator is running — connecting to SimConnect…",
                SimKind.XPlane => "X-Plane is running — waiting for data " +
                                  "(is “Accept incoming connections” on?)",
                _ => "Starting…",
            };
        int peers = _discovery?.ActivePeers().Count ?? 0;
        if (peers > 0) return $"Broadcasting to {peers} device{(peers == 1 ? "" : "s")}";
        return "Receiving flight data — waiting for Flight Kneeboard on this network";
    }

    // --- source management ------------------------------------------------

    private void SwitchSource(SimKind kind, FeedSettings settings)
    {
        DisposeSource();
        _activeKind = kind;
        _startError = null;
        try
        {
            _source = kind switch
            {
                SimKind.Msfs   => new SimConnectSource(),
                SimKind.XPlane => new XPlaneSource(settings.XPlaneHost, 30),
                SimKind.Demo   => new DemoSource(47.4931, -122.2151, 2500.0, 110.0, 3000.0),
                _ => null,
            };
            _source?.Start();
        }
        catch (NotSupportedException ex)
        {
            // Non-Windows host asked for the MSFS source — an explicit CLI
            // choice; report it rather than crash the loop.
            _source = null;
            _startError = ex.Message;
        }
        catch (Exception ex)
        {
            _source = null;
            _startError = $"Could not start {SimDetector.Describe(kind)}: {ex.Message}";
        }
    }

    private void DisposeSource()
    {
        var src = _source;
        _source = null;
        try { src?.Dispose(); } catch { }
    }

    // --- publishing ---------------------------------------------------------

    private void Publish(SimState state, bool haveState, int att, int gps)
    {
        var peers = _discovery?.ActivePeers().Select(p => p.ToString()).ToList()
                    ?? new List<string>();
        Updated?.Invoke(new FeedSnapshot(
            Sim: _activeKind,
            SourceConnected: _source?.IsConnected ?? false,
            HaveState: haveState,
            State: state,
            Peers: peers,
            AttPerSec: att,
            GpsPerSec: gps,
            DatagramsSent: _sender?.DatagramsSent ?? 0,
            SendFailures: _sender?.SendFailures ?? 0,
            Status: _status,
            Detail: _startError ?? _source?.LastError));
    }

    public void Dispose() => Stop();
}
