using System.Net;
using System.Net.Sockets;
using System.Text;
using SimClient;

namespace SimClient.Tests;

/// <summary>Tests that open the fixed UDP ports or touch the settings folder
/// run one at a time, with XDG_CONFIG_HOME in a temporary folder.</summary>
[CollectionDefinition("udp", DisableParallelization = true)]
public sealed class UdpCollection : ICollectionFixture<TempConfig> { }

public sealed class TempConfig : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("simclient-tests").FullName;

    public TempConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>A tablet on loopback: announces itself, listens for sentences.</summary>
public sealed class FakeDevice : IDisposable
{
    private readonly UdpClient _listen = new(new IPEndPoint(IPAddress.Loopback, Sender.FeedPort));

    public static void Announce()
    {
        using var u = new UdpClient();
        var b = Encoding.UTF8.GetBytes("{\"App\":\"Pad\",\"GDL90\":{}}");
        u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, Discovery.AnnouncePort));
    }

    public List<string> Receive(TimeSpan span)
    {
        var lines = new List<string>();
        var end = DateTime.UtcNow + span;
        while (DateTime.UtcNow < end)
        {
            using var cts = new CancellationTokenSource(end - DateTime.UtcNow);
            try
            {
                var r = _listen.ReceiveAsync(cts.Token).AsTask().GetAwaiter().GetResult();
                lines.AddRange(Encoding.ASCII.GetString(r.Buffer).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (OperationCanceledException) { }
        }
        return lines;
    }

    public void Dispose() => _listen.Dispose();
}

public static class Wait
{
    public static void Until(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(50);
        }
    }
}
