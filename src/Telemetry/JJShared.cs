/*
 * Declares the packed structure mirroring the shared telemetry block of the native library, along
 * with the job kind and game enums it uses. Header counters come first, then live truck state,
 * then fixed-size byte buffers for truck, cargo and job text, and finally a ring of event records.
 * Any change in a field's order, type or array size moves every later field and breaks the
 * mirrored layout.
 */
using System.Runtime.InteropServices;

namespace PELDENIX.Tracker2.Telemetry;

public enum JobKind : byte { None, Freight, Car, Bus, Other }

public enum GameId : byte { Unknown, Ets2, Ats }

// Mirrors jj_telemetry.dll's JJShared layout EXACTLY (field order/sizes, Pack=1, no implicit padding).
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct JJShared
{
    public uint Magic;
    public uint Version;
    public uint Seq;
    public uint StructSize;

    public ulong Frame;
    public GameId Game;
    public byte SdkActive;
    public byte Paused;
    public byte JobActive;
    public byte CargoLoaded;
    public byte SpecialJob;
    public JobKind JobKind;      // freight/car/bus/other
    public byte Pad0;            // unused (explicit instead of hidden marshaling padding)
    public uint GameVersion;
    public uint GameTimeMin;

    public double PosX, PosY, PosZ;
    public float Heading, SpeedMs, SpeedLimitMs, OdometerKm, FuelL, FuelCapacityL, FuelAvgLKm;
    public float CargoDamage, NavDistanceM, NavTimeS;
    public float WearEngine, WearTransmission, WearCabin, WearChassis, WearWheels;

    /// <summary>
    /// Text arrives as fixed-size byte buffers, each exactly SizeConst bytes long, so the buffer
    /// length is part of the layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] TruckBrandId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TruckBrand;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TruckId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TruckName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Plate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] PlateCountry;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] TrailerPlate;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] CargoId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Cargo;
    public float CargoMassKg;
    public uint CargoUnits;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] SrcCityId, SrcCity, SrcCompanyId, SrcCompany;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] DstCityId, DstCity, DstCompanyId, DstCompany;
    public ulong Income;
    public uint DeliveryTimeMin;
    public uint PlannedDistanceKm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] JobMarket;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] JobConfigId;
    /// <summary>
    /// JobRaw is a large opaque buffer whose 6144 bytes count toward the offset of EventTotal and
    /// the ring, so its size must match exactly.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6144)] public byte[] JobRaw;

    /// <summary>
    /// EventTotal sits directly before the event ring, and the ring length from
    /// SharedLayout.EventRing must match the native side.
    /// </summary>
    public uint EventTotal;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = SharedLayout.EventRing)] public JJEvent[] Events;   // 32 slots
}
