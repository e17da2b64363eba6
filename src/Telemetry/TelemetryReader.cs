/*
 * Polls a read-only shared-memory telemetry block on a background task, every Interval. Each pass
 * opens the map if needed, copies it consistently using a sequence counter, validates and marshals
 * it into JJShared, builds a Snapshot, and raises OnSnapshot. The data counts as inactive when the
 * SDK flag is off, the frame counter stalls while unpaused, or the game process is gone; the map
 * is then closed so later passes reopen it. OnStateChanged fires only on transitions. Start
 * launches the loop once; Dispose stops it and releases the map.
 */
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;

namespace PELDENIX.Tracker2.Telemetry;

public sealed class TelemetryReader : IDisposable
{
    /// <summary>
    /// Stops the loop and cuts the current delay short.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Reused for every read, sized to the expected layout.
    /// </summary>
    private readonly byte[] _buffer = new byte[SharedLayout.ExpectedSize];

    public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(250);
    public event Action<Snapshot>? OnSnapshot;
    public event Action<ReaderState>? OnStateChanged;
    public ReaderState State { get; private set; }
    public Snapshot? Last { get; private set; }

    public void Start()
    {
        // A second call does nothing while the loop task exists.
        if (_loop != null) return;
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        ulong lastFrame = 0;
        var lastFrameChange = DateTime.UtcNow;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                if (_view == null && !TryOpen())
                {
                    // No snapshot is published until the map opens; opening is retried every
                    // Interval.
                    SetState(ReaderState.NoPlugin);
                }
                else if (TryRead(out var data))
                {
                    var snap = Snapshot.From(in data);
                    if (data.Frame != lastFrame)
                    {
                        lastFrame = data.Frame;
                        lastFrameChange = DateTime.UtcNow;
                    }
                    // Stale when the frame counter has not moved for over 10 seconds; a paused
                    // game is never stale.
                    var stale = (DateTime.UtcNow - lastFrameChange) > TimeSpan.FromSeconds(10) && !snap.Paused;
                    var active = snap.SdkActive && !stale && GameProcess.IsRunning();
                    if (!active)
                    {
                        // The inactive snapshot is still published with SdkActive off, and the map
                        // is closed so the next pass starts over in TryOpen.
                        snap = snap with { SdkActive = false };
                        Close();
                    }
                    SetState(active ? ReaderState.Connected : ReaderState.GameClosed);
                    Last = snap;
                    OnSnapshot?.Invoke(snap);
                }
            }
            catch (Exception ex)
            {
                // Any failure closes the map so the next pass reopens it instead of reusing a
                // broken view.
                Log.Error("Lectura de telemetría", ex);
                Close();
            }
            // Dispose cancels this wait; the exception is swallowed and the loop condition then
            // ends the loop.
            try { await Task.Delay(Interval, _cts.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private bool TryOpen()
    {
        // On other systems the map is never opened, so the state stays NoPlugin.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The map must already exist; a missing map throws FileNotFoundException, which is
            // returned as false, while other exceptions reach the loop's catch.
            _mmf = MemoryMappedFile.OpenExisting(SharedLayout.MapName, MemoryMappedFileRights.Read);
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // capacidad mínima: el struct de esta versión
            if (_view.Capacity < SharedLayout.ExpectedSize) { Close(); return false; }
            return true;
        }
        catch (FileNotFoundException) { Close(); return false; }
    }

    private bool TryRead(out JJShared data)
    {
        data = default;
        var view = _view!;
        // The writer makes the counter odd while writing. A copy is kept only if the counter was
        // even before and unchanged after. Example: seq1 4 and seq2 6 means a write happened, so
        // retry. After 8 attempts the pass is skipped.
        for (int i = 0; i < 8; i++)
        {
            uint seq1 = view.ReadUInt32(SharedLayout.SeqOffset);
            if ((seq1 & 1) != 0) { Thread.SpinWait(50); continue; }
            view.ReadArray(0, _buffer, 0, _buffer.Length);
            // Keeps the second counter read from moving ahead of the copy.
            Thread.MemoryBarrier();
            uint seq2 = view.ReadUInt32(SharedLayout.SeqOffset);
            if (seq1 == seq2) return Parse(_buffer, out data);
        }
        return false;
    }

    /// <summary>
    /// Checks length, the magic value at offset 0 and the version at offset 4 before marshalling
    /// any byte array; on mismatch data stays default.
    /// </summary>
    public static bool Parse(byte[] bytes, out JJShared data)
    {
        data = default;
        if (bytes.Length < SharedLayout.ExpectedSize) return false;
        if (BitConverter.ToUInt32(bytes, 0) != SharedLayout.Magic) return false;
        if (BitConverter.ToUInt32(bytes, 4) != SharedLayout.Version) return false;
        // Pinned so the array address stays fixed while PtrToStructure reads it.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { data = Marshal.PtrToStructure<JJShared>(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
        return true;
    }

    private void SetState(ReaderState s)
    {
        if (s == State) return;
        State = s;
        OnStateChanged?.Invoke(s);
    }

    private void Close()
    {
        // Fields are nulled, so repeated calls do nothing and TryOpen can reopen later.
        _view?.Dispose(); _view = null;
        _mmf?.Dispose(); _mmf = null;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits up to one second for the loop; any exception from the wait is ignored.
        try { _loop?.Wait(1000); } catch { }
        Close();
    }
}
