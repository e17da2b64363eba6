/*
 * Declares the reader state and event type enums, and a packed struct holding one game event as
 * laid out by the native telemetry library, so its fields must keep this exact order and size.
 */
using System.Runtime.InteropServices;

namespace PELDENIX.Tracker2.Telemetry;

public enum ReaderState { NoPlugin, GameClosed, Connected }

public enum EventType : byte { None, Delivered, Cancelled, Fined, Tollgate, Ferry, Train, Other }

// Mirrors jj_telemetry.dll's JJEvent.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct JJEvent
{
    public uint Number;
    public EventType Type;
    public byte AutoPark;
    public byte AutoLoad;
    /// <summary>
    /// Explicit filler byte: with Pack = 1 nothing is inserted automatically, so removing it would
    /// shift every later field.
    /// </summary>
    public byte Pad;
    public long Amount;
    public int Xp;
    public float DistanceKm;
    public float CargoDamage;
    public uint GameTimeMin;
    public double OdometerKm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TextA;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TextB;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] EventId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 208)] public byte[] Raw;
}
