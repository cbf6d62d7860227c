using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SimClient;

/// <summary>
/// Responder side of the Flight Kneeboard wire contract.
///
/// Listens on the well-known UDP discovery port for announce datagrams and
/// tracks which peers are currently announcing. Receive-only — we never answer
/// on the announce port.
/// </summary>
public sealed class Discovery : IDisposable
{
    public const int AnnouncePort = 63093;

    /// <summary>A peer not heard from for this long stops counting as active.</summary>
    private static readonly TimeSpan PeerTtl = TimeSpan.FromSeconds(16);

    private readonly ConcurrentDictionary<IPAddress, DateTime> _peers = new();
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _client;
    private Task? _loop;

    /// <summary>A peer announced itself for the first time (or after expiry).</summary>
    public event Action<IPAddress, string>? PeerFound;

    public void Start()
    {
        _client = new UdpClient(AddressFamily.InterNetwork);
        _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _client.Client.Bind(new IPEndPoint(IPAddress.Any, AnnouncePort));
        _loop = Task.Run(() => ListenAsync(_cts.Token));
    }

    private bool _loggedRecvError;

    private async Task ListenAsync(CancellationToken ct)
    {
        // A SocketException on an async receive is NOT fatal — exiting the loop
        // on a transient network error would silently freeze the peer list
        // forever. Log once per failure episode and retry.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await _client!.ReceiveAsync(ct).ConfigureAwait(false);
                var text = Encoding.UTF8.GetString(result.Buffer);
                if (!LooksLikeAnnounce(text, out var app)) continue;

                var ip = result.RemoteEndPoint.Address;
                var isNew = !_peers.ContainsKey(ip);
                _peers[ip] = DateTime.UtcNow;
                _loggedRecvError = false;
                if (isNew) PeerFound?.Invoke(ip, app);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException ex)
            {
                if (!_loggedRecvError)
                {
                    _loggedRecvError = true;
                    Console.Error.WriteLine($"  [discovery] receive error {ex.SocketErrorCode}; retrying");
                }
                try { await Task.Delay(250, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>Cheap announce filter + app-name extraction.</summary>
    private static bool LooksLikeAnnounce(string text, out string app)
    {
        app = "unknown";
        if (string.IsNullOrWhiteSpace(text) ||
            text.IndexOf("GDL90", StringComparison.OrdinalIgnoreCase) < 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (doc.RootElement.TryGetProperty("App", out var a) && a.ValueKind == JsonValueKind.String)
                app = a.GetString() ?? "unknown";
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>IPs heard from within <see cref="PeerTtl"/>; stale entries are pruned.</summary>
    public IReadOnlyList<IPAddress> ActivePeers()
    {
        var cutoff = DateTime.UtcNow - PeerTtl;
        var live = new List<IPAddress>();
        foreach (var kv in _peers)
        {
            if (kv.Value >= cutoff) live.Add(kv.Key);
            else _peers.TryRemove(kv.Key, out _);
        }
        return live;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _client?.Dispose();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }
}
