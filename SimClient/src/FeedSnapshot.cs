namespace SimClient;

/// <summary>What the feed looks like right now, published by
/// <see cref="FeedEngine"/> about four times a second.</summary>
public sealed record FeedSnapshot(
    SimKind Sim,
    bool SourceConnected,
    bool HaveState,
    SimState State,
    IReadOnlyList<string> Peers,
    int AttPerSec,
    int GpsPerSec,
    long DatagramsSent,
    long SendFailures,
    string Status,
    string? Detail);
