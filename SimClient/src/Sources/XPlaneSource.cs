using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SimClient.Sources;

/// <summary>
/// X-Plane reader — speaks X-Plane's native UDP protocol directly;
/// no plugin needed.
///
/// You ask for a dataref by NAME under an index you choose
/// (<c>RREF</c> + rate + index + 400-byte name), and the
/// sim streams back floats tagged with that index (<c>RREF</c> + index +
/// value, packed). Indices are per client, so 0..7 are free here.
/// </summary>
public sealed class XPlaneSource : ISimSource
{
    public const int XPlanePort = 49000;

    private readonly IPEndPoint _xplane;
    private readonly int _requestHz;
    private UdpClient? _udp;
    private Task? _loop;
    private bool _announcedWait;

    // values go in latitude, longitude, msl altitude, true heading, pitch,
    // bank, ground speed (m/s), track
    private static readonly string[] Datarefs =
    {
        "sim/flightmodel/position/latitude",
        "sim/flightmodel/position/longitude",
        "sim/flightmodel/position/elevation",        // metres, MSL
        "sim/flightmodel/position/true_psi",         // true heading, degrees
        "sim/flightmodel/position/theta",            // pitch, degrees, nose-up
        "sim/flightmodel/position/phi",              // roll/bank, degrees
        "sim/flightmodel/position/groundspeed",      // m/s
        "sim/flightmodel/position/hpath",            // ground track, degrees
    };

    private readonly object _lock = new();
    private readonly float[] _values = new float[Datarefs.Length];
    private readonly bool[] _seen = new bool[Datarefs.Length];
    private readonly CancellationTokenSource _cts = new();
    private DateTime _lastData = DateTime.MinValue;
    private string? _lastError;
    public string Name => $"X-Plane ({_xplane.Address})";
    public string? LastError { get { lock (_lock) return _lastError; } }

    public bool IsConnected
    {
        get
        {
            lock (_lock)
            {
                // "connected" = every dataref present and fresh
                for (var i = 0; i < _seen.Length; i++)
                    if (!_seen[i]) return false;
                return DateTime.UtcNow - _lastData < TimeSpan.FromSeconds(3);
            }
        }
    }

    public XPlaneSource(string host = "127.0.0.1", int requestHz = 30)
    {
        var addr = IPAddress.TryParse(host, out var ip) ? ip : Resolve(host);
        _xplane = new IPEndPoint(addr, XPlanePort);
        _requestHz = Math.Clamp(requestHz, 1, 60);
    }

    private static IPAddress Resolve(string host)
    {
        try
        {
            foreach (var a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
        }
        catch (SocketException ex) { throw new SocketException((int)ex.SocketErrorCode, $"{host}: {ex.Message}"); }
        return IPAddress.Loopback;
    }

    public void Start()
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)); // any free port
        _loop = Task.Run(async () =>
        {
            try { await RunAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { lock (_lock) _lastError = ex.GetType().Name + ": " + ex.Message; }
        });
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var lastRequest = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // (re)subscribe whenever the stream has been quiet a while —
            // covers the sim starting after us, and restarting
            if (DateTime.UtcNow - _lastData > TimeSpan.FromSeconds(2) &&
                DateTime.UtcNow - lastRequest > TimeSpan.FromSeconds(2))
            {
                lastRequest = DateTime.UtcNow;
                SendSubscriptions();
                lock (_lock)
                    _lastError = $"Subscribed to X-Plane at {_xplane.Address} but nothing has " +
                                 "arrived. Check Settings → Network → “Accept incoming connections”.";
                if (!_announcedWait)
                {
                    _announcedWait = true;
                    Console.Error.WriteLine($"  [x-plane] subscribing at {_xplane}");
                }
            }

            try
            {
                // wait a second at most, so a quiet stream is re-subscribed above
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(TimeSpan.FromSeconds(1));
                var r = await _udp!.ReceiveAsync(wait.Token).ConfigureAwait(false);
                if (Ingest(r.Buffer)) { _lastData = DateTime.UtcNow; _announcedWait = false; lock (_lock) _lastError = null; }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                // ICMP port-unreachable when the sim isn't up yet
                try { await Task.Delay(250, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>One RREF request per dataref: X-Plane then *pushes* at
    /// the requested rate.</summary>
    private void SendSubscriptions()
    {
        for (var i = 0; i < Datarefs.Length; i++)
        {
            var pkt = new byte[5 + 4 + 4 + 400];
            Encoding.ASCII.GetBytes("RREF\0").CopyTo(pkt, 0);
            BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(5, 4), _requestHz);
            BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(9, 4), i);
            var name = Encoding.ASCII.GetBytes(Datarefs[i]);
            Array.Copy(name, 0, pkt, 13, Math.Min(name.Length, 399));
            try { _udp!.Send(pkt, pkt.Length, _xplane); }
            catch (SocketException) { break; }
        }
    }

    /// <summary>"RREF" + packed {int32 index, float32 value} × N.</summary>
    private bool Ingest(byte[] buf)
    {
        if (buf.Length < 13) return false;
        if (buf[0] != 'R' || buf[1] != 'R' || buf[2] != 'E' || buf[3] != 'F') return false;
        var n = (buf.Length - 5) / 8;
        if (n == 0) return false;

        lock (_lock)
        {
            for (var i = 0; i < n; i++)
            {
                var o = 5 + i * 8;
                var idx = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(o, 4));
                var v = BinaryPrimitives.ReadSingleLittleEndian(buf.AsSpan(o + 4, 4));
                if (idx < 0 || idx >= _values.Length || float.IsNaN(v) || float.IsInfinity(v)) continue;
                _values[idx] = v;
                _seen[idx] = true;
            }
        }
        return true;
    }

    public bool TryGetState(out SimState state)
    {
        lock (_lock)
        {
            for (var i = 0; i < _seen.Length; i++)
                if (!_seen[i]) { state = SimState.Zero; return false; }
            if (DateTime.UtcNow - _lastData > TimeSpan.FromSeconds(3)) { state = SimState.Zero; return false; }

            state = new SimState(
                _values[0], _values[1],                                  // lat, lon
                _values[2],                                              // altitude, m MSL
                Sentences.Norm360(_values[7]),                           // ground track
                _values[6],                                              // ground speed, m/s
                Sentences.Norm360(_values[3]),                           // true heading
                _values[4], _values[5]);                                 // pitch, bank
            return true;
        }
    }

    public void Dispose()
    {
        // unsubscribe — otherwise X-Plane streams at us forever after
        try
        {
            for (var i = 0; i < Datarefs.Length; i++)
            {
                var pkt = new byte[5 + 4 + 4 + 400];
                Encoding.ASCII.GetBytes("RREF\0").CopyTo(pkt, 0);
                BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(5, 4), 0);
                BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(9, 4), i);
                Encoding.ASCII.GetBytes(Datarefs[i]).CopyTo(pkt, 13);
                _udp?.Send(pkt, pkt.Length, _xplane);
            }
        }
        catch { /* best effort on the way out */ }
        _cts.Cancel();
        _udp?.Dispose();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }
}
