namespace SimClient.Sources;

/// <summary>
/// Anything that can answer "where is the aircraft, and how fast is it
/// moving?" — MSFS, X-Plane, the synthetic demo.
///
/// <para>The contract is <see cref="TryGetState"/> polled, not an event:
/// each tick reads whatever has already landed.</para>
/// </summary>
public interface ISimSource : IDisposable
{
    string Name { get; }
    bool IsConnected { get; }

    /// <summary>Start background work (network link, polling loop…).</summary>
    void Start();

    /// <summary>False when no complete, fresh sample is available.</summary>
    bool TryGetState(out SimState state);

    string? LastError { get; }
}
