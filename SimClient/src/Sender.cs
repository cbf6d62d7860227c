using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SimClient;

/// <summary>
/// Sends each batch of sentences as one ASCII datagram to every device that
/// <see cref="Discovery"/> currently hears, on <see cref="FeedPort"/>, and
/// also to the limited-broadcast address when <see cref="AlsoBroadcast"/>.
/// </summary>
public sealed class Sender : IDisposable
{
    public const int FeedPort = 49002;

    private readonly Discovery _discovery;
    private readonly UdpClient _udp;

    public bool AlsoBroadcast { get; set; }
    public long DatagramsSent { get; private set; }
    public long SendFailures { get; private set; }

    public Sender(Discovery discovery, bool alsoBroadcast)
    {
        _discovery = discovery;
        AlsoBroadcast = alsoBroadcast;
        _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
    }

    public void Send(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        foreach (var peer in _discovery.ActivePeers())
            SendTo(bytes, peer);
        if (AlsoBroadcast)
            SendTo(bytes, IPAddress.Broadcast);
    }

    private void SendTo(byte[] bytes, IPAddress address)
    {
        try
        {
            _udp.Send(bytes, bytes.Length, new IPEndPoint(address, FeedPort));
            DatagramsSent++;
        }
        catch (SocketException) { SendFailures++; }
    }

    public void Dispose() => _udp.Dispose();
}
