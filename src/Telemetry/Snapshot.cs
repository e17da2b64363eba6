using System.Collections.Generic;

namespace PELDENIX.Tracker2.Telemetry;

/// <summary>
/// Managed, immutable mirror of the shared telemetry struct, decoded into managed types.
/// </summary>
public sealed record Snapshot
{
    public GameId Game { get; init; }
    public bool SdkActive { get; init; }
    public bool Paused { get; init; }

    public bool JobActive { get; init; }
    public bool CargoLoaded { get; init; }
    public bool SpecialJob { get; init; }

    /// <summary>In-game clock in minutes.</summary>
    public uint GameTimeMin { get; init; }

    public double X { get; init; }
    public double Z { get; init; }
    public float Heading { get; init; }

    /// <summary>
    /// Multiplied by 3.6, so 25 m/s becomes 90 km/h.
    /// </summary>
    public float SpeedKmh { get; init; }         // converted from m/s
    public float SpeedLimitKmh { get; init; }    // same m/s -> kmh conversion as SpeedKmh
    public float OdometerKm { get; init; }
    public float FuelL { get; init; }
    public float FuelCapacityL { get; init; }
    /// <summary>
    /// Multiplied by 100, so 0.32 l/km becomes 32 l/100 km.
    /// </summary>
    public float FuelAvgL100 { get; init; }      // converted from l/km
    public float CargoDamage { get; init; }

    /// <summary>
    /// Divided by 1000, so 12500 m becomes 12.5 km.
    /// </summary>
    public float NavDistanceKm { get; init; }    // converted from m
    /// <summary>
    /// Divided by 60, so 90 s becomes 1.5 min.
    /// </summary>
    public float NavTimeMin { get; init; }       // converted from s

    public float WearEngine { get; init; }
    public float WearCabin { get; init; }
    public float WearChassis { get; init; }

    public string TruckBrand { get; init; } = "";
    public string TruckName { get; init; } = "";
    public string TruckId { get; init; } = "";
    public string Plate { get; init; } = "";

    public string CargoId { get; init; } = "";
    public string Cargo { get; init; } = "";
    public float CargoMassKg { get; init; }

    public string SrcCityId { get; init; } = "";
    public string SrcCity { get; init; } = "";
    public string SrcCompany { get; init; } = "";
    public string DstCityId { get; init; } = "";
    public string DstCity { get; init; } = "";
    public string DstCompany { get; init; } = "";

    /// <summary>
    /// Part of every non-bus JobKey, so a changed income gives a different key.
    /// </summary>
    public ulong Income { get; init; }

    /// <summary>
    /// Part of the bus JobKey, together with the destination id and the stage count attribute.
    /// </summary>
    public uint PlannedDistanceKm { get; init; }

    public string JobMarket { get; init; } = "";

    /// <summary>
    /// Selects the JobKey format. Bus uses its own key, and None and Freight leave out the
    /// config id.
    /// </summary>
    public JobKind JobKind { get; init; }

    /// <summary>
    /// Prefixed to JobKey only for kinds other than Bus, None and Freight.
    /// </summary>
    public string JobConfigId { get; init; } = "";

    /// <summary>
    /// The job's attribute map, decoded from the newline-delimited raw job text.
    /// </summary>
    public IReadOnlyDictionary<string, string> JobAttrs { get; init; } = new Dictionary<string, string>();

    /// <summary>Attr lookup over JobAttrs; empty when the key is absent.</summary>
    public string Attr(string key) => JobAttrs.TryGetValue(key, out string? value) ? value : "";

    public bool IsBus => JobKind == JobKind.Bus;

    /// <summary>
    /// Event count and the decoded event ring, ordered ascending by number.
    /// </summary>
    public uint EventTotal { get; init; }
    public IReadOnlyList<GameEvent> Events { get; init; } = System.Array.Empty<GameEvent>();

    /// <summary>
    /// Identity of the current job. Bus jobs: destination + stage count + planned distance.
    /// Every other job: config id (except for the first two kinds) + cargo + src/dst + income.
    /// </summary>
    public string JobKey => JobKind == JobKind.Bus
        ? $"bus_job:{DstCityId}|{Attr("bus.stages.count")}|{PlannedDistanceKm}"
        : $"{(JobKind is JobKind.None or JobKind.Freight ? "" : JobConfigId + ":")}{CargoId}|{SrcCityId}|{SrcCompany}|{DstCityId}|{DstCompany}|{Income}";

    /// <summary>
    /// The struct is passed as a read-only reference, so the large frame is not copied per call.
    /// Each call builds a new record.
    /// </summary>
    public static Snapshot From(in JJShared s)
    {
        List<GameEvent> ring = new();
        // With no event array, Events is an empty list, never null.
        if (s.Events != null)
        {
            foreach (JJEvent e in s.Events)
            {
                // Slots with number 0 or type None are treated as unused and dropped, so Events holds
                // only filled entries.
                if (e.Number == 0 || e.Type == EventType.None) continue;
                ring.Add(new GameEvent(e.Number, e.Type, e.Amount, e.Xp, e.DistanceKm, e.CargoDamage,
                    e.AutoPark != 0, e.AutoLoad != 0,
                    SharedLayout.Str(e.TextA), SharedLayout.Str(e.TextB), SharedLayout.Str(e.EventId),
                    SharedLayout.Attrs(SharedLayout.Str(e.Raw), ';')));
            }
        }
        // The ring is stored in slot order, so sorting by number is what makes Events ascending.
        // List.Sort is unstable, so two events with the same number can come out in either order.
        ring.Sort((a, b) => a.Number.CompareTo(b.Number));

        return new Snapshot
        {
            Game = s.Game,
            SdkActive = s.SdkActive != 0,
            Paused = s.Paused != 0,
            JobActive = s.JobActive != 0,
            CargoLoaded = s.CargoLoaded != 0,
            SpecialJob = s.SpecialJob != 0,
            GameTimeMin = s.GameTimeMin,
            X = s.PosX,
            Z = s.PosZ,
            Heading = s.Heading,
            SpeedKmh = s.SpeedMs * 3.6f,
            SpeedLimitKmh = s.SpeedLimitMs * 3.6f,
            OdometerKm = s.OdometerKm,
            FuelL = s.FuelL,
            FuelCapacityL = s.FuelCapacityL,
            FuelAvgL100 = s.FuelAvgLKm * 100f,
            CargoDamage = s.CargoDamage,
            NavDistanceKm = s.NavDistanceM / 1000f,
            NavTimeMin = s.NavTimeS / 60f,
            WearEngine = s.WearEngine,
            WearCabin = s.WearCabin,
            WearChassis = s.WearChassis,
            TruckBrand = SharedLayout.Str(s.TruckBrand),
            TruckName = SharedLayout.Str(s.TruckName),
            TruckId = SharedLayout.Str(s.TruckId),
            Plate = SharedLayout.Str(s.Plate),
            CargoId = SharedLayout.Str(s.CargoId),
            Cargo = SharedLayout.Str(s.Cargo),
            CargoMassKg = s.CargoMassKg,
            SrcCityId = SharedLayout.Str(s.SrcCityId),
            SrcCity = SharedLayout.Str(s.SrcCity),
            SrcCompany = SharedLayout.Str(s.SrcCompany),
            DstCityId = SharedLayout.Str(s.DstCityId),
            DstCity = SharedLayout.Str(s.DstCity),
            DstCompany = SharedLayout.Str(s.DstCompany),
            Income = s.Income,
            PlannedDistanceKm = s.PlannedDistanceKm,
            JobMarket = SharedLayout.Str(s.JobMarket),
            JobKind = s.JobKind,
            JobConfigId = SharedLayout.Str(s.JobConfigId),
            JobAttrs = SharedLayout.Attrs(SharedLayout.Str(s.JobRaw), '\n'),
            EventTotal = s.EventTotal,
            Events = ring
        };
    }
}
