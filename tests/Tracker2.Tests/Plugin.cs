/*
 * Test double for the game side. S and Now are shared by every helper, so Job and Event only
 * change S. Nothing reaches a recorder until Tick advances Now, bumps the frame and passes it a
 * freshly parsed Snapshot. Every recorder made here appends to the one Finished list.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PELDENIX.Tracker2.Telemetry;
using PELDENIX.Tracker2.Trips;

namespace PELDENIX.Tracker2.Tests;

/// <summary>
/// The game's side: a JJShared block that a test edits, written out with Marshal as the plugin lays
/// it out, then read back through TelemetryReader.Parse and Snapshot.From as the reader's loop does,
/// and handed to the recorder on a clock that the test moves.
/// </summary>
public sealed class Plugin
{
    /// <summary>
    /// Built through New so that its byte arrays already have their marshalled lengths.
    /// </summary>
    public JJShared S = New<JJShared>();
    public DateTime Now = new(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc);
    public List<(LocalTrip Trip, bool Upload)> Finished { get; } = new();

    public Plugin()
    {
        (S.Magic, S.Version, S.StructSize) = (SharedLayout.Magic, SharedLayout.Version, SharedLayout.ExpectedSize);
        S.Events = Enumerable.Range(0, SharedLayout.EventRing).Select(_ => New<JJEvent>()).ToArray();
        (S.SdkActive, S.Game, S.FuelL) = (1, GameId.Ets2, 500);
    }

    /// <summary>
    /// Boxes default(T) so that FieldInfo.SetValue changes the boxed copy that is returned; on an
    /// unboxed struct it would only change a temporary copy. Each public byte[] field must carry
    /// MarshalAs with SizeConst.
    /// </summary>
    private static T New<T>() where T : struct
    {
        object o = default(T);
        foreach (var f in typeof(T).GetFields().Where(f => f.FieldType == typeof(byte[])))
            f.SetValue(o, new byte[f.GetCustomAttribute<MarshalAsAttribute>()!.SizeConst]);
        return (T)o;
    }

    /// <summary>
    /// Zeroes the whole field first so that no bytes of an older, longer text remain after the new
    /// UTF-8 bytes; a text longer than the field makes CopyTo throw.
    /// </summary>
    public static void Put(byte[] field, string text)
    {
        Array.Clear(field);
        System.Text.Encoding.UTF8.GetBytes(text).CopyTo(field, 0);
    }

    public byte[] Bytes()
    {
        // Checks the managed layout against ExpectedSize before writing, so a layout mismatch
        // fails here rather than later in Parse.
        Assert.Equal(SharedLayout.ExpectedSize, Marshal.SizeOf<JJShared>());
        var bytes = new byte[SharedLayout.ExpectedSize];
        // Pinned so that the array's address stays fixed while StructureToPtr writes into it.
        var h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(S, h.AddrOfPinnedObject(), false); }
        finally { h.Free(); }
        return bytes;
    }

    public Snapshot Snap()
    {
        Assert.True(TelemetryReader.Parse(Bytes(), out var data));
        return Snapshot.From(in data);
    }

    /// <summary>
    /// Every job gets a planned distance of 400, and only freight gets a cargo. The city ids are
    /// the lowercased names, so Job("Madrid", "Lyon") gives madrid and lyon.
    /// </summary>
    public void Job(string src, string dst, JobKind kind = JobKind.Freight, string attrs = "", ulong income = 5000)
    {
        (S.JobActive, S.JobKind, S.Income, S.PlannedDistanceKm) = (1, kind, income, 400);
        Put(S.Cargo, kind == JobKind.Freight ? "Madera" : "");
        Put(S.CargoId, kind == JobKind.Freight ? "wood" : "");
        Put(S.SrcCity, src); Put(S.SrcCityId, src.ToLowerInvariant());
        Put(S.DstCity, dst); Put(S.DstCityId, dst.ToLowerInvariant());
        Put(S.JobRaw, attrs);
    }

    public void Event(EventType type, long amount = 0, float km = 0, string id = "", string attrs = "")
    {
        // Numbers start at 1 and event n goes to slot (n - 1) % EventRing, so once EventRing
        // events are written the oldest slot is reused. Every event carries 300 XP.
        var n = ++S.EventTotal;
        ref var e = ref S.Events[(n - 1) % SharedLayout.EventRing];
        (e.Number, e.Type, e.Amount, e.DistanceKm, e.Xp) = (n, type, amount, km, 300);
        Put(e.EventId, id);
        Put(e.Raw, attrs);
    }

    public TripRecorder Recorder(Settings? settings = null, bool tmp = true)
    {
        var r = new TripRecorder(settings ?? new Settings(), () => tmp, () => "u1", "2.0.0", () => Now);
        r.TripFinished += (t, upload) => Finished.Add((t, upload));
        return r;
    }

    /// <summary>One reading, <paramref name="seconds"/> after the last, at this odometer and position.</summary>
    public void Tick(TripRecorder r, float? odometer = null, double seconds = 1, float speedMs = 20, double x = 0)
    {
        Now = Now.AddSeconds(seconds);
        // Without an odometer value the last one stays, so the reading adds no km.
        if (odometer is { } o) S.OdometerKm = o;
        (S.SpeedMs, S.PosX, S.Frame) = (speedMs, x, S.Frame + 1);
        r.OnSnapshot(Snap());
    }
}
