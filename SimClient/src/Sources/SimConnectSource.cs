using System.Runtime.InteropServices;

namespace SimClient.Sources;

/// <summary>
/// Microsoft Flight Simulator reader — talks to the simulator through
/// SimConnect's C API in SimConnect.dll, which ships with the simulator's SDK
/// and must sit beside the program. Windows only.
///
/// A background loop opens the connection (retrying every few seconds until
/// the simulator accepts it), defines the eight values <see cref="SimState"/>
/// needs, asks for them on the user's aircraft every visual frame and reads
/// them off the dispatch queue; when the simulator quits it starts over.
/// </summary>
public sealed class SimConnectSource : ISimSource
{
    private const uint DefineId = 1, RequestId = 1;
    private const uint ObjectIdUser = 0;               // SIMCONNECT_OBJECT_ID_USER
    private const uint Unused = 0xFFFFFFFF;            // SIMCONNECT_UNUSED
    private const int DataTypeFloat64 = 4;             // SIMCONNECT_DATATYPE_FLOAT64
    private const int PeriodVisualFrame = 2;           // SIMCONNECT_PERIOD_VISUAL_FRAME
    private const int RecvException = 1, RecvOpen = 2, RecvQuit = 3, RecvSimObjectData = 8;   // SIMCONNECT_RECV_ID
    // SIMCONNECT_RECV_SIMOBJECT_DATA: the 3-DWORD SIMCONNECT_RECV header, 7 more
    // DWORDs, then the data itself
    private const int DataOffset = 40;

    // values arrive in this order, each a FLOAT64 in the units asked for
    private static readonly (string Name, string Units)[] Vars =
    {
        ("PLANE LATITUDE", "degrees"),
        ("PLANE LONGITUDE", "degrees"),
        ("PLANE ALTITUDE", "meters"),                  // MSL
        ("GPS GROUND TRUE TRACK", "degrees"),
        ("GROUND VELOCITY", "meters per second"),
        ("PLANE HEADING DEGREES TRUE", "degrees"),
        ("PLANE PITCH DEGREES", "degrees"),
        ("PLANE BANK DEGREES", "degrees"),
    };

    private readonly object _lock = new();
    private readonly double[] _values = new double[Vars.Length];
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private bool _open;
    private DateTime _lastData = DateTime.MinValue;
    private string? _lastError;

    public SimConnectSource()
    {
        if (!OperatingSystem.IsWindows())
            throw new NotSupportedException(
                "The Microsoft Flight Simulator source needs Windows, with the simulator running there.");
    }

    public string Name => "Microsoft Flight Simulator";
    public string? LastError { get { lock (_lock) return _lastError; } }

    public bool IsConnected
    {
        get { lock (_lock) return _open && DateTime.UtcNow - _lastData < TimeSpan.FromSeconds(3); }
    }

    public void Start() => _loop = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var h = IntPtr.Zero;
            try
            {
                if (SimConnect_Open(out h, "Flight Kneeboard Sim Client", IntPtr.Zero, 0, IntPtr.Zero, 0) < 0)
                {
                    h = IntPtr.Zero;
                    SetError("Waiting for Microsoft Flight Simulator to accept a SimConnect connection…");
                }
                else
                {
                    for (var i = 0; i < Vars.Length; i++)
                        SimConnect_AddToDataDefinition(h, DefineId, Vars[i].Name, Vars[i].Units, DataTypeFloat64, 0f, Unused);
                    SimConnect_RequestDataOnSimObject(h, RequestId, DefineId, ObjectIdUser, PeriodVisualFrame, 0, 0, 0, 0);
                    await PumpAsync(h, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (DllNotFoundException)
            {
                SetError("SimConnect.dll was not found: copy it from the simulator's SDK beside this program.");
            }
            catch (Exception ex) { SetError(ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                if (h != IntPtr.Zero) SimConnect_Close(h);
                lock (_lock) _open = false;
            }

            try { await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Drains the dispatch queue until the simulator quits.</summary>
    private async Task PumpAsync(IntPtr h, CancellationToken ct)
    {
        while (true)
        {
            while (SimConnect_GetNextDispatch(h, out var p, out var size) >= 0 && p != IntPtr.Zero)
            {
                switch (Marshal.ReadInt32(p, 8))              // SIMCONNECT_RECV.dwID
                {
                    case RecvOpen:
                        lock (_lock) { _open = true; _lastError = null; }
                        break;
                    case RecvQuit:
                        SetError("Microsoft Flight Simulator quit; reconnecting when it is back.");
                        return;
                    case RecvException:
                        SetError($"SimConnect exception {Marshal.ReadInt32(p, 12)}");
                        break;
                    case RecvSimObjectData when size >= DataOffset + 8 * Vars.Length:
                        lock (_lock)
                        {
                            Marshal.Copy(p + DataOffset, _values, 0, Vars.Length);
                            _lastData = DateTime.UtcNow;
                        }
                        break;
                }
            }
            await Task.Delay(10, ct).ConfigureAwait(false);
        }
    }

    private void SetError(string message) { lock (_lock) _lastError = message; }

    public bool TryGetState(out SimState state)
    {
        lock (_lock)
        {
            if (!_open || DateTime.UtcNow - _lastData > TimeSpan.FromSeconds(3)) { state = SimState.Zero; return false; }

            // SimConnect's PLANE PITCH DEGREES is positive nose DOWN and PLANE
            // BANK DEGREES positive for a LEFT bank (the simulator's avionics
            // docs: "Positive values indicate downward pitch", "... leftward
            // roll"); SimState wants nose up + and right wing down +, so both flip.
            state = new SimState(
                _values[0], _values[1],                           // lat, lon
                _values[2],                                       // altitude, m MSL
                Sentences.Norm360(_values[3]),                    // ground track
                _values[4],                                       // ground speed, m/s
                Sentences.Norm360(_values[5]),                    // true heading
                -_values[6], -_values[7]);                        // pitch, bank
            return true;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }

    // ---- SimConnect.dll -------------------------------------------------

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_Open(out IntPtr phSimConnect, [MarshalAs(UnmanagedType.LPStr)] string szName,
        IntPtr hWnd, uint userEventWin32, IntPtr hEventHandle, uint configIndex);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_Close(IntPtr hSimConnect);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_AddToDataDefinition(IntPtr hSimConnect, uint defineId,
        [MarshalAs(UnmanagedType.LPStr)] string datumName, [MarshalAs(UnmanagedType.LPStr)] string unitsName,
        int datumType, float epsilon, uint datumId);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_RequestDataOnSimObject(IntPtr hSimConnect, uint requestId, uint defineId,
        uint objectId, int period, uint flags, uint origin, uint interval, uint limit);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_GetNextDispatch(IntPtr hSimConnect, out IntPtr ppData, out uint pcbData);
}
