/*
 * Shared test support: a serial collection that points the settings folder at a temporary
 * directory, a fake tablet on loopback that announces to the discovery port and reads sentences
 * from the feed port, and a polling wait used by all the other test files.
 */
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
    /// <summary>
    /// One temporary folder serves the whole collection, because the fixture is built once for it.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("simclient-tests").FullName;

    /// <summary>
    /// The variable is set for the whole process, so any settings or autostart code that reads
    /// XDG_CONFIG_HOME lands in the temporary folder.
    /// </summary>
    public TempConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);

    /// <summary>
    /// Recursive delete, because the tests leave settings and autostart files inside.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>A tablet on loopback: announces itself, listens for sentences.</summary>
public sealed class FakeDevice : IDisposable
{
    private readonly UdpClient _listen = new(new IPEndPoint(IPAddress.Loopback, Sender.FeedPort));

    public static void Announce()
    {
        using var u = new UdpClient();
        // The engine tests expect the device heard from this payload to be listed as 127.0.0.1.
        var b = Encoding.UTF8.GetBytes("{\"App\":\"Pad\",\"GDL90\":{}}");
        u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, Discovery.AnnouncePort));
    }

    /// <summary>The sentences heard until <paramref name="enough"/> holds for them.</summary>
    public List<string> ReceiveUntil(Func<List<string>, bool> enough, double seconds = 60)
    {
        var lines = new List<string>();
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // A blocked Receive gives up only after the whole budget, so the deadline check below runs
        // only between datagrams.
        _listen.Client.ReceiveTimeout = (int)(seconds * 1000);
        var from = new IPEndPoint(IPAddress.Any, 0);
        // The predicate is checked before the first receive, so one that already holds for an
        // empty list returns at once.
        while (!enough(lines))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("not enough sentences in " + seconds + " s");
            // One datagram may hold several newline-separated sentences. Empty pieces from a
            // trailing newline are dropped.
            lines.AddRange(Encoding.ASCII.GetString(_listen.Receive(ref from)).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
        return lines;
    }

    public void Dispose() => _listen.Dispose();
}

public static class Wait
{
    public static void Until(Func<bool> condition, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is rerun on every poll, so any side effects it has, such as announcing
        // again, repeat every 50 ms until it holds or 30 s pass.
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
            Thread.Sleep(50);
        }
    }
}
