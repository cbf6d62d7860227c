// Stand-in for X-Plane, the host simulator, which can't run here. It is not
// X-Plane: it only answers the RREF subscriptions the sim client sends, on UDP
// 49000 on loopback, with fixed dataref values taken from its command line.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace XPlaneStandIn;

public static class Program
{
    private static readonly string[] Datarefs =
    {
        "sim/flightmodel/position/latitude",
        "sim/flightmodel/position/longitude",
        "sim/flightmodel/position/elevation",
        "sim/flightmodel/position/true_psi",
        "sim/flightmodel/position/theta",
        "sim/flightmodel/position/phi",
        "sim/flightmodel/position/groundspeed",
        "sim/flightmodel/position/hpath",
    };

    public static int Main(string[] args)
    {
        var values = new Dictionary<string, float>();
        for (var i = 0; i < Datarefs.Length; i++)
        {
            if (i >= args.Length || !float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                Console.Error.WriteLine("usage: X-Plane-StandIn <latitude> <longitude> <elevation m> <true heading> " +
                                        "<pitch> <roll> <ground speed m/s> <track>");
                return 2;
            }
            values[Datarefs[i]] = v;
        }

        using var server = new RrefServer(values, new IPEndPoint(IPAddress.Loopback, 49000));
        server.Start();
        Console.WriteLine("X-Plane stand-in listening on 127.0.0.1:49000; Ctrl+C stops it.");
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }
}

/// <summary>
/// Keeps, per client address, the datarefs it subscribed to with
/// "RREF\0" + int32 rate + int32 index + 400-byte name (rate 0 ends one), and
/// sends each client "RREF," + {int32 index, float32 value} pairs for its
/// subscriptions as each falls due at its rate.
/// </summary>
public sealed class RrefServer : IDisposable
{
    private sealed record Sub(string Dataref, int Hz)
    {
        public DateTime Next { get; set; } = DateTime.UtcNow;
    }

    private readonly IReadOnlyDictionary<string, float> _values;
    private readonly UdpClient _udp;
    private readonly Dictionary<IPEndPoint, Dictionary<int, Sub>> _subs = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _receive, _send;

    public RrefServer(IReadOnlyDictionary<string, float> values, IPEndPoint bind)
    {
        _values = values;
        _udp = new UdpClient(bind);
    }

    public int Subscriptions { get { lock (_subs) return _subs.Values.Sum(s => s.Count); } }

    /// <summary>When the last packet went out.</summary>
    public DateTime LastSent { get; private set; }

    public void Start()
    {
        _receive = Task.Run(() => ReceiveAsync(_cts.Token));
        _send = Task.Run(() => SendAsync(_cts.Token));
    }

    private async Task ReceiveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }   // a client that went away

            var b = r.Buffer;
            if (b.Length < 13 || Encoding.ASCII.GetString(b, 0, 4) != "RREF") continue;
            var hz = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(5, 4));
            var index = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(9, 4));
            var name = Encoding.ASCII.GetString(b, 13, b.Length - 13).Split('\0')[0];
            lock (_subs)
            {
                if (!_subs.TryGetValue(r.RemoteEndPoint, out var mine))
                    _subs[r.RemoteEndPoint] = mine = new Dictionary<int, Sub>();
                if (hz > 0) mine[index] = new Sub(name, hz);
                else mine.Remove(index);
                if (mine.Count == 0) _subs.Remove(r.RemoteEndPoint);
            }
            Console.WriteLine($"{r.RemoteEndPoint} {(hz > 0 ? $"subscribed [{index}] {name} at {hz} Hz" : $"unsubscribed [{index}]")}");
        }
    }

    private async Task SendAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            var packets = new List<(IPEndPoint To, byte[] Data)>();
            lock (_subs)
            {
                foreach (var (client, mine) in _subs)
                {
                    var due = mine.Where(kv => kv.Value.Next <= now).ToList();
                    if (due.Count == 0) continue;
                    var pkt = new byte[5 + 8 * due.Count];
                    Encoding.ASCII.GetBytes("RREF,").CopyTo(pkt, 0);
                    for (var i = 0; i < due.Count; i++)
                    {
                        var (index, sub) = due[i];
                        BinaryPrimitives.WriteInt32LittleEndian(pkt.AsSpan(5 + 8 * i, 4), index);
                        BinaryPrimitives.WriteSingleLittleEndian(pkt.AsSpan(9 + 8 * i, 4), _values.GetValueOrDefault(sub.Dataref));
                        var step = TimeSpan.FromSeconds(1.0 / sub.Hz);
                        sub.Next = sub.Next + step < now ? now + step : sub.Next + step;
                    }
                    packets.Add((client, pkt));
                }
            }
            foreach (var (to, data) in packets)
            {
                try { _udp.Send(data, data.Length, to); }
                catch (SocketException) { }
            }
            if (packets.Count > 0) LastSent = DateTime.UtcNow;
            try { await Task.Delay(5, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
        try { Task.WaitAll(new[] { _receive, _send }.OfType<Task>().ToArray(), TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }
}
