/*
 * Turns the stream of telemetry snapshots into one trip record per job: OnSnapshot is the single
 * entry point, and it runs under a lock. OnSnapshot first handles a closed game, then feeds new
 * game events to ProcessEvents, then starts, tracks or abandons the draft depending on whether the
 * snapshot reports a job. Finish ends every trip, whether it was delivered, cancelled or
 * abandoned. It turns the draft into a TripRow wrapped in a LocalTrip, decides whether it may be
 * uploaded, and raises TripFinished. The draft is written to Paths.Draft while the trip runs and
 * read back by the constructor, so a trip survives closing the game or the tracker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PELDENIX.Tracker2.Telemetry;

namespace PELDENIX.Tracker2.Trips;

/// <summary>
/// Convierte snapshots del juego en un viaje. Los km se integran del odómetro
/// y se salta cualquier salto imposible; al terminar se prepara la fila que se
/// sube o que queda solo en el historial local.
/// </summary>
public sealed class TripRecorder
{
    /// <summary>
    /// Changed only through SetStatus, together with StatusText.
    /// </summary>
    public TrackerStatus Status { get; private set; }

    /// <summary>Texto listo para mostrar en la cabecera.</summary>
    public string StatusText { get; private set; } =
        "Buscando el plugin de telemetría…";

    /// <summary>Último resultado ("¡Entregado! …"), vacío mientras no hay.</summary>
    public string? LastResult { get; private set; }

    /// <summary>
    /// The bool is true only when Finish found no reason to skip, so the trip is queued for upload
    /// (Pending) rather than kept locally.
    /// </summary>
    public event Action<LocalTrip, bool>? TripFinished;
    /// <summary>
    /// Raised by SetStatus when the status or text changes, and again at the end of every snapshot
    /// with an active SDK. Handlers run while _lock is held.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// now lets a caller supply the clock; it defaults to UTC. loadDraft false starts with no draft
    /// even if a draft file exists.
    /// </summary>
    public TripRecorder(
        Settings settings,
        Func<bool> isTruckersMp,
        Func<string> owner,
        string version,
        Func<DateTime>? now = null,
        bool loadDraft = true)
    {
        _settings = settings;
        _isTruckersMp = isTruckersMp;
        _owner = owner;
        _version = version;
        _now = now ?? (() => DateTime.UtcNow);
        if (loadDraft)
        {
            // With both references null, the first tracked snapshot of the new session only stores
            // fresh readings and adds no km or fuel.
            _draft = Json.Load<TripDraft>(Paths.Draft);
            // Las referencias de odómetro/combustible eran de la sesión anterior.
            if (_draft is not null) _draft.LastFuel = _draft.LastOdometer = null;
        }
    }

    /// <summary>
    /// Guards all mutable fields below; OnSnapshot, OnReaderState and Current take it.
    /// </summary>
    private readonly object _lock = new();
    private readonly Func<DateTime> _now;
    private readonly Func<bool> _isTruckersMp;
    private readonly Func<string> _owner;
    private readonly Settings _settings;
    private readonly string _version;

    /// <summary>
    /// The trip in progress; null between jobs. Finish sets it to null before building the row.
    /// </summary>
    private TripDraft? _draft;
    /// <summary>
    /// Highest game event number already handled; null until the first connected snapshot, and
    /// reset when the game closes.
    /// </summary>
    private uint? _eventBaseline;
    private bool _wasConnected;
    /// <summary>
    /// Time of the first snapshot without a job while a draft exists; null while the job is
    /// present.
    /// </summary>
    private DateTime? _jobGoneSince;
    /// <summary>
    /// Holds the key of the job that was just finished, so a game still reporting that same job
    /// does not start a new draft for it.
    /// </summary>
    private string? _finishedKey;   // trabajo ya marcado como terminado
    /// <summary>
    /// Starts at DateTime.MinValue, so the first unforced SaveDraft call always writes.
    /// </summary>
    private DateTime _lastSave;
    private Snapshot? _lastSnap;    // para fijar el final de un viaje de bus

    // Si pasa más que esto sin trabajo, el trabajo terminó de verdad.
    private static readonly TimeSpan GraceSinTrabajo = TimeSpan.FromSeconds(6);
    /// <summary>
    /// A waypoint needs both conditions: at least WaypointEvery since the last one and at least
    /// WaypointMinMeters from it.
    /// </summary>
    private static readonly TimeSpan WaypointEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(10);
    private const double WaypointMinMeters = 100;
    /// <summary>
    /// Going over this thins the list to about half, so long trips keep their overall shape at
    /// lower resolution.
    /// </summary>
    private const int MaxWaypoints = 3000;
    // Detención: al estar parado al menos ParadaMinima se anota como parada.
    public static readonly TimeSpan ParadaMinima = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A new halt closer than this to the previous halt stop is not recorded as another stop.
    /// </summary>
    public const double ParadaDistanciaMinimaM = 300;
    /// <summary>
    /// A speed at or below this counts as stopped.
    /// </summary>
    private const float VelocidadParadoKmh = 1;
    private const int MaxParadas = 200;
    /// <summary>
    /// Only the stored game events are capped; events past the cap are still logged.
    /// </summary>
    private const int MaxEventosJuego = 100;
    // Un salto por encima de esto no puede ser un odómetro real: no se suma.
    public const double MaxKmPorLectura = 3;
    /// <summary>
    /// Upper bound both for trusting the game's delivery distance and for uploading a trip.
    /// </summary>
    public const double KmMaximosRazonables = 10000;

    /// <summary>Viaje en curso, o null.</summary>
    public TripDraft? Current { get { lock (_lock) return _draft; } }

    /// <summary>
    /// Only NoPlugin changes the status here; every other reader state is reported through
    /// OnSnapshot.
    /// </summary>
    public void OnReaderState(ReaderState state)
    {
        lock (_lock)
            if (state == ReaderState.NoPlugin)
                SetStatus(TrackerStatus.NoPlugin, GameProcess.IsRunning()
                    ? "El juego está abierto pero el plugin no responde. Revisa que esté instalado y que aceptaste el aviso del SDK."
                    : "Abre Euro Truck Simulator 2 o American Truck Simulator.");
    }

    /// <summary>
    /// Example order for one snapshot: a Delivered event finishes the draft in ProcessEvents, and
    /// the job-active check then sees _finishedKey equal to the job key, so no new draft opens.
    /// </summary>
    public void OnSnapshot(Snapshot s)
    {
        lock (_lock)
        {
            var now = _now();

            // SdkActive false means the game is gone. The draft is kept and saved, not finished.
            if (!s.SdkActive)
            {
                if (_wasConnected) Log.Info("Juego cerrado");
                _wasConnected = false;
                _eventBaseline = null;
                if (_draft is not null)
                {
                    // Clearing the references means the odometer change across a restart is never
                    // added to the trip.
                    _draft.LastFuel = _draft.LastOdometer = null;
                    SaveDraft(now, true);
                    SetStatus(TrackerStatus.NoGame,
                        $"Juego cerrado. Tu viaje {_draft.Origin} → {_draft.Destination} queda guardado ({_draft.Km:0} km); se retoma al volver.");
                }
                else
                    SetStatus(TrackerStatus.NoGame, "Abre Euro Truck Simulator 2 o American Truck Simulator.");
                return;
            }

            // First active snapshot after start or after the game closed.
            if (!_wasConnected)
            {
                _wasConnected = true;
                // Todo lo ya anotado en la sesión del juego va de antemano: no cuenta.
                _eventBaseline = s.EventTotal;
                Log.Info("Conectado a " + (s.Game == GameId.Ats ? "ATS" : "ETS2"));
            }

            // Kept so Finish can place a bus route's arrival stop at the last known position.
            _lastSnap = s;
            ProcessEvents(s, now);

            // A job whose key matches _finishedKey is treated like no job, so a delivered job the
            // game still shows is not recorded twice.
            if (s.JobActive && s.JobKey != _finishedKey)
            {
                _jobGoneSince = null;
                // Either no trip yet or the game switched to a different job; the old trip is
                // closed as abandoned first.
                if (_draft is null || _draft.JobKey != s.JobKey)
                {
                    if (_draft is not null)
                        Finish(TripOutcome.Abandoned, null, now, "Empezaste otro trabajo antes de entregar este.");
                    StartDraft(s, now);
                }
                // _draft is non-null from here on, because of the StartDraft call above.
                Track(s, now);
                SetStatus(TrackerStatus.OnJob,
                    (_draft.IsBus ? "Bus · " : "") + _draft.Origin + " → " + _draft.Destination
                    + (_draft.IsTruckersMp ? " · TruckersMP" : " · un jugador"));
            }
            else if (!s.JobActive)
            {
                // Once the job disappears, the same key may start a new trip later.
                _finishedKey = null;
                if (_draft is not null)
                {
                    // The clock starts at the first snapshot with no job and is reset
                    // whenever the job shows up again. The job must stay missing for more than 6 s
                    // in a row.
                    _jobGoneSince ??= now;
                    // Example: the first no-job snapshot is at t=0. At t=6 s, 6 is not greater
                    // than 6, so nothing happens. At t=6.5 s the trip is abandoned. Finish clears
                    // _jobGoneSince.
                    if (now - _jobGoneSince > GraceSinTrabajo)
                        Finish(TripOutcome.Abandoned, null, now,
                            "El trabajo terminó sin entrega (se cargó otra partida o se abandonó).");
                }
                // Set on every jobless snapshot, even while the grace period is still running.
                SetStatus(TrackerStatus.Idle,
                    (s.Game == GameId.Ats ? "American Truck Simulator" : "Euro Truck Simulator 2")
                    + " conectado. Acepta un trabajo para empezar a registrar.");
            }

            // Fires on every active snapshot, even when SetStatus saw no change.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Handles only events numbered above the baseline, then moves the baseline to the snapshot's
    /// EventTotal.
    /// </summary>
    private void ProcessEvents(Snapshot s, DateTime now)
    {
        // If the baseline is unset, the current total is used, so events already present are
        // skipped.
        var baseline = _eventBaseline ?? s.EventTotal;
        // Example: baseline 40 and EventTotal 3 means the game's counter restarted, so events 1 to
        // 3 are all processed.
        if (s.EventTotal < baseline) baseline = 0;   // el contador se reinició

        // Events are handled in list order. After a Delivered or Cancelled event, _draft is null,
        // so later fines or tolls in the same batch are not added to any trip.
        foreach (var e in s.Events.Where(e => e.Number > baseline))
        {
            switch (e.Type)
            {
                case EventType.Delivered:
                    // Solo si había un viaje en marcha.
                    if (_draft is not null) Finish(TripOutcome.Delivered, e, now, null);
                    break;
                case EventType.Cancelled:
                    if (_draft is not null) Finish(TripOutcome.Cancelled, e, now, null);
                    break;
                case EventType.Fined:
                    if (_draft is not null) { _draft.Fines += e.Amount; _draft.FineCount++; }
                    break;
                case EventType.Tollgate:
                    if (_draft is not null) _draft.Tolls += e.Amount;
                    break;
                case EventType.Ferry:
                case EventType.Train:
                    if (_draft is not null) _draft.Transport += e.Amount;
                    break;
                case EventType.Other:
                    if (_draft is not null) OtherEvent(_draft, e, s, now);
                    break;
            }
        }
        // The baseline advances even when no event matched or no draft exists.
        _eventBaseline = s.EventTotal;
    }

    /// <summary>Evento del juego sin tipo propio: se anota y, si es un autobús,
    /// también es parada.</summary>
    private static void OtherEvent(TripDraft d, GameEvent e, Snapshot s, DateTime now)
    {
        // The copy makes a null Attrs into an empty map, so the logging and stop code below never
        // see null.
        var attrs = new Dictionary<string, string>(e.Attrs ?? new Dictionary<string, string>());
        // Once 100 events are stored, further ones are only logged.
        if (d.EventosJuego.Count < MaxEventosJuego)
            d.EventosJuego.Add(new Dictionary<string, object?>
            {
                ["id"] = e.Id,
                ["datos"] = attrs,
                ["x"] = Math.Round(s.X, 1),
                ["z"] = Math.Round(s.Z, 1),
                ["km"] = Math.Round(d.Km, 1),
                ["hora"] = now,
            });
        Log.Info("Evento del juego '" + e.Id + "': "
            + string.Join("; ", attrs.Select(kv => kv.Key + "=" + kv.Value)));

        // Only bus trips get stops from events; ids starting with "player." and anything past
        // MaxParadas are skipped.
        if (!d.IsBus || e.Id.StartsWith("player.", StringComparison.Ordinal)
            || d.Paradas.Count >= MaxParadas) return;
        d.Paradas.Add(new Parada
        {
            Fuente = "evento",
            Evento = e.Id,
            Ciudad = CiudadDe(attrs),
            Datos = attrs,
            X = Math.Round(s.X, 1),
            Z = Math.Round(s.Z, 1),
            Km = Math.Round(d.Km, 1),
            HoraUtc = now,
        });
    }

    /// <summary>
    /// Tries the key words in order, so any key containing "city" wins over one containing "stop".
    /// Keys ending in "_id" or ".id" and blank values are skipped. Example:
    /// {"stop.id":"7","stop.name":"A"} returns "A".
    /// </summary>
    private static string? CiudadDe(IReadOnlyDictionary<string, string> attrs)
    {
        foreach (var clave in new[] { "city", "stop", "station", "name" })
            foreach (var kv in attrs)
                if (kv.Key.Contains(clave, StringComparison.OrdinalIgnoreCase)
                    && !kv.Key.EndsWith("_id", StringComparison.Ordinal)
                    && !kv.Key.EndsWith(".id", StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
        return null;
    }

    /// <summary>
    /// A small state machine on the draft: DetenidoDesde marks when the vehicle stopped, and
    /// DetencionAnotada marks that this halt has already been recorded or merged.
    /// </summary>
    private static void TrackParadaDetenido(TripDraft d, Snapshot s, DateTime now)
    {
        // Any movement above the threshold ends the halt and allows the next one to be recorded.
        if (s.SpeedKmh > VelocidadParadoKmh) { d.DetenidoDesde = null; d.DetencionAnotada = false; }
        else
        {
            d.DetenidoDesde ??= now;
            var dur = now - d.DetenidoDesde.Value;
            // Only the most recent halt stop is used, both for merging and for extending its
            // duration.
            var ultimaDet = d.Paradas.LastOrDefault(p => p.Fuente == "detenido");
            // Still stopped after being noted, so the duration keeps growing. A halt merged into
            // the earlier stop only raises its duration, never lowers it.
            if (d.DetencionAnotada)
            {
                // Sigue parado: se actualiza el tiempo total.
                if (ultimaDet is not null) ultimaDet.DuracionS = Math.Max(ultimaDet.DuracionS ?? 0, (int)dur.TotalSeconds);
            }
            else if (dur >= ParadaMinima && d.Paradas.Count < MaxParadas)
            {
                // Example: previous halt at (0,0) and now at (200,100) gives about 224 m, under
                // 300, so nothing is added, and later ticks only extend that earlier stop.
                if (ultimaDet is not null
                    && Math.Sqrt(Math.Pow(s.X - ultimaDet.X, 2)
                                 + Math.Pow(s.Z - ultimaDet.Z, 2))
                       < ParadaDistanciaMinimaM)
                {
                    // Junto a la anterior: no es una parada nueva.
                    d.DetencionAnotada = true;
                    return;
                }
                // Parada en sitio nuevo.
                d.Paradas.Add(new Parada
                {
                    Fuente = "detenido",
                    X = Math.Round(s.X, 1),
                    Z = Math.Round(s.Z, 1),
                    Km = Math.Round(d.Km, 1),
                    HoraUtc = d.DetenidoDesde.Value,
                    DuracionS = (int)dur.TotalSeconds,
                });
                d.DetencionAnotada = true;
            }
        }
    }

    /// <summary>Las paradas que no son detenciones. Si no hay ninguna, se quedan
    /// todas para no dejar el viaje sin rastro.</summary>
    public static List<Parada> ParadasVisibles(TripDraft d)
        => d.Paradas.Any(p => p.Fuente != "detenido")
            ? d.Paradas.Where(p => p.Fuente != "detenido").ToList()
            : d.Paradas.ToList();

    /// <summary>
    /// Missing keys return "", which is why callers test for "" rather than null.
    /// </summary>
    private static string Attr(IReadOnlyDictionary<string, string> a, string key)
        => a.TryGetValue(key, out var v) ? v : "";

    /// <summary>Número de etapas del autobús (bus.stages.count); 0 si no hay.</summary>
    public static int EtapasBus(IReadOnlyDictionary<string, string> a)
        => int.TryParse(Attr(a, "bus.stages.count"), out var n) ? n : 0;

    /// <summary>
    /// Records one departure stop per bus stage, once the game fills in departure_time.actual for
    /// that stage. EtapasSalidas remembers which stages are done. It also copies the latest job
    /// attributes into the draft, so ParadaFinalBus and Finish read the final values.
    /// </summary>
    private static void TrackParadasBus(TripDraft d, Snapshot s, DateTime now)
    {
        // With no attributes, the draft keeps its previous copy.
        if (s.JobAttrs.Count == 0) return;
        d.JobAttrs = s.JobAttrs.ToDictionary(kv => kv.Key, kv => kv.Value);
        // At least one stage is scanned, even when the count is missing or 0.
        var numEtapas = Math.Max(EtapasBus(s.JobAttrs), 1);
        for (var i = 0; i < numEtapas && d.Paradas.Count < MaxParadas; i++)
        {
            if (d.EtapasSalidas.Contains(i)) continue;
            if (Attr(s.JobAttrs, $"source_stop.departure_time.actual[{i}]") == "") continue;
            d.EtapasSalidas.Add(i);
            var datos = new Dictionary<string, string>
            {
                ["id"] = Attr(s.JobAttrs, $"source_stop.id[{i}]"),
                ["tipo"] = Attr(s.JobAttrs, $"source_stop.type[{i}]"),
                ["suben"] = Attr(s.JobAttrs, $"source_stop.entering_passengers.planned[{i}]"),
                ["salida_prevista"] = Attr(s.JobAttrs, $"source_stop.departure_time.planned[{i}]"),
                ["salida_real"] = Attr(s.JobAttrs, $"source_stop.departure_time.actual[{i}]"),
            };
            // Passengers leaving at stage i's start are the planned drop-offs at the destination
            // of stage i-1.
            if (i > 0) datos["bajan"] = Attr(s.JobAttrs, $"destination_stop.leaving_passengers.planned[{i - 1}]");
            d.Paradas.Add(new Parada
            {
                Fuente = "juego",
                Evento = "salida",
                Ciudad = NullIfEmpty(Attr(s.JobAttrs, $"source_stop.name[{i}]")),
                Datos = datos.Where(kv => kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
                X = Math.Round(s.X, 1),
                Z = Math.Round(s.Z, 1),
                Km = Math.Round(d.Km, 1),
                HoraUtc = now,
            });
            Log.Info($"Parada de bus {i + 1}: {Attr(s.JobAttrs, $"source_stop.name[{i}]")}");
        }
    }

    /// <summary>
    /// Adds the arrival stop of the last stage, but only if at least one game departure was
    /// recorded. The position comes from the last snapshot, then the last waypoint, then 0.
    /// </summary>
    private static void ParadaFinalBus(TripDraft d, Snapshot? s, DateTime now)
    {
        var etapas = Math.Max(EtapasBus(d.JobAttrs), 1);
        var last = etapas - 1;
        // If the game gave no name for the last stop, the draft's destination is used instead.
        var nombre = Attr(d.JobAttrs, $"destination_stop.name[{last}]");
        if (!d.Paradas.Any(p => p.Fuente == "juego")) return;
        var datos = new Dictionary<string, string>
        {
            ["id"] = Attr(d.JobAttrs, $"destination_stop.id[{last}]"),
            ["tipo"] = Attr(d.JobAttrs, $"destination_stop.type[{last}]"),
            ["bajan"] = Attr(d.JobAttrs, $"destination_stop.leaving_passengers.planned[{last}]"),
            ["llegada_prevista"] = Attr(d.JobAttrs, $"destination_stop.arrival_time.planned[{last}]"),
        };
        d.Paradas.Add(new Parada
        {
            Fuente = "juego",
            Evento = "llegada",
            Ciudad = NullIfEmpty(nombre != "" ? nombre : d.Destination),
            Datos = datos.Where(kv => kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            X = Math.Round(s?.X ?? d.Waypoints.LastOrDefault()?[0] ?? 0, 1),
            Z = Math.Round(s?.Z ?? d.Waypoints.LastOrDefault()?[1] ?? 0, 1),
            Km = Math.Round(d.Km, 1),
            HoraUtc = now,
        });
    }

    /// <summary>El tipo de trabajo como se guarda en datos_extra.</summary>
    public static string TipoTrabajo(JobKind k) => k switch
    {
        JobKind.Bus => "bus",
        JobKind.Car => "coche",
        JobKind.Other => "otro",
        _ => "carga",
    };

    /// <summary>
    /// Builds a fresh draft from the job fields of the snapshot. The TruckersMP flag and the owner
    /// are captured once here, at the start.
    /// </summary>
    private void StartDraft(Snapshot s, DateTime now)
    {
        // An unset kind (the enum's default value) is treated as freight.
        var kind = s.JobKind == default ? JobKind.Freight : s.JobKind;
        _draft = new TripDraft
        {
            JobKey = s.JobKey,
            Game = s.Game,
            StartedUtc = now,
            IsTruckersMp = _isTruckersMp(),
            Owner = _owner(),
            Origin = s.SrcCity,
            OriginCompany = s.SrcCompany,
            Destination = s.DstCity,
            DestinationCompany = s.DstCompany,
            Cargo = s.Cargo,
            CargoId = s.CargoId,
            CargoMassKg = s.CargoMassKg,
            Income = (long)s.Income,
            PlannedKm = s.PlannedDistanceKm,
            Market = s.JobMarket,
            Special = s.SpecialJob,
            TruckBrand = s.TruckBrand,
            TruckName = s.TruckName,
            TruckId = s.TruckId,
            Plate = s.Plate,
            Kind = kind,
            ConfigId = s.JobConfigId,
            JobAttrs = kind == JobKind.Freight
                ? new Dictionary<string, string>()
                : s.JobAttrs.ToDictionary(kv => kv.Key, kv => kv.Value),
        };
        // El autobús y el coche no traen carga.
        if (string.IsNullOrWhiteSpace(_draft.Cargo))
            _draft.Cargo = _draft.Kind == JobKind.Bus ? "Pasajeros"
                         : _draft.Kind == JobKind.Car ? "Viaje en coche" : "";
        Log.Info($"Viaje iniciado ({TipoTrabajo(_draft.Kind)}): {_draft.Origin} → {_draft.Destination} ({_draft.Cargo})"
            + (_draft.JobAttrs.Count > 0
                ? " · datos: " + string.Join("; ", _draft.JobAttrs.Select(kv => kv.Key + "=" + kv.Value))
                : ""));
        // Forced, so a trip exists on disk from its very first snapshot.
        SaveDraft(now, true);
    }

    private void Track(Snapshot s, DateTime now)
    {
        var d = _draft!;

        // Keeping the references current while paused means nothing that changes during the pause
        // is counted once driving resumes.
        if (s.Paused)
        {
            // En pausa no se cuenta nada, pero se actualiza la referencia.
            d.LastOdometer = s.OdometerKm;
            d.LastFuel = s.FuelL;
            return;
        }

        // Solo se integra lo que parece conducción real: cualquier salto muy
        // grande se salta.
        if (d.LastOdometer is { } odo)
        {
            // Example: previous reading 120.0 and now 120.4 adds 0.4 km. A jump to 500 or any
            // backward step adds nothing, but the reference still moves, so the next reading is
            // measured from the new value.
            var dOdo = s.OdometerKm - odo;
            if (dOdo > 0 && dOdo < MaxKmPorLectura) d.Km += dOdo;
        }
        d.LastOdometer = s.OdometerKm;

        if (d.LastFuel is { } fuel)
        {
            // Refuelling makes used negative and is ignored; drops of 5 L or more in one reading
            // are also ignored.
            var used = fuel - s.FuelL;
            if (used > 0 && used < 5) d.FuelUsedL += used;
        }
        d.LastFuel = s.FuelL;

        d.MaxSpeedKmh = Math.Max(d.MaxSpeedKmh, s.SpeedKmh);
        if (d.IsBus)
        {
            TrackParadasBus(d, s, now);
            TrackParadaDetenido(d, s, now);
        }
        // Overwritten every tick, so the row gets the latest damage unless the delivery event
        // reports its own.
        d.CargoDamage = s.CargoDamage;

        // Por si acaso el plugin aún no traía los datos del camión al empezar.
        if (string.IsNullOrEmpty(d.TruckName) && !string.IsNullOrEmpty(s.TruckName))
        {
            d.TruckBrand = s.TruckBrand;
            d.TruckName = s.TruckName;
            d.TruckId = s.TruckId;
            d.Plate = s.Plate;
        }

        if (now - d.LastWaypointUtc >= WaypointEvery)
        {
            var last = d.Waypoints.Count > 0 ? d.Waypoints[^1] : null;
            if (last is null || Math.Sqrt(Math.Pow(s.X - last[0], 2) + Math.Pow(s.Z - last[1], 2)) >= WaypointMinMeters)
            {
                d.Waypoints.Add(new[] { Math.Round(s.X, 1), Math.Round(s.Z, 1) });
                d.LastWaypointUtc = now;
                // Keeps even indices plus the last point. Example: 3001 points become indices 0, 2
                // and so on up to 3000, which is 1501 points.
                if (d.Waypoints.Count > MaxWaypoints)
                    d.Waypoints = d.Waypoints
                        .Where((w, i) => i % 2 == 0 || i == d.Waypoints.Count - 1)
                        .ToList();
            }
        }

        // Unforced, so it writes at most every 10 s.
        SaveDraft(now);
    }

    /// <summary>
    /// Called for delivered, cancelled and abandoned trips. e is the game event that ended the
    /// trip, if there was one; reason is the text used for abandoned trips.
    /// </summary>
    private void Finish(TripOutcome outcome, GameEvent? e, DateTime now, string? reason)
    {
        // The draft is detached and its file is deleted before the row is built, so later events
        // see no trip.
        var d = _draft!;
        _draft = null;
        _finishedKey = d.JobKey;
        _jobGoneSince = null;
        TryDelete(Paths.Draft);
        // Runs before the row is built, so the arrival stop is included in the stop list.
        if (d.IsBus && outcome == TripOutcome.Delivered) ParadaFinalBus(d, _lastSnap, now);

        // Al entregar se usa la distancia que da el juego, si es razonable.
        var km = d.Km;
        // Only a Delivered event with a distance above 0 and below the bound replaces the
        // tracker's own km; the measured value still goes into km_medidos_tracker.
        if (e is not null && e.Type == EventType.Delivered
            && e.DistanceKm > 0 && e.DistanceKm < KmMaximosRazonables)
            km = e.DistanceKm;

        // Duration is clamped to 0 if the clock moved backwards, and waypoints are sent only when
        // there are at least two. Estado is null for abandoned trips. Ganancia is the event amount
        // (or planned income) when delivered, the negated event amount when cancelled, and null
        // otherwise.
        var row = new TripRow
        {
            ConductorId = d.Owner,
            RutaOrigen = d.Origin,
            RutaDestino = d.Destination,
            KmRecorridos = Math.Round(km, 1),
            DuracionSegundos = (int)Math.Max(0, (now - d.StartedUtc).TotalSeconds),
            ServidorTmp = d.IsTruckersMp ? "TruckersMP" : "Un jugador",
            Juego = d.Game == GameId.Ats ? "ats" : "ets2",
            Carga = d.Cargo,
            CargaId = d.CargoId,
            FechaInicio = d.StartedUtc,
            FechaFin = now,
            Waypoints = d.Waypoints.Count > 1 ? d.Waypoints : null,
            Estado = outcome switch
            {
                TripOutcome.Delivered => "entregado",
                TripOutcome.Cancelled => "cancelado",
                _ => null,
            },
            Ganancia = outcome switch
            {
                TripOutcome.Delivered => e?.Amount ?? d.Income,
                TripOutcome.Cancelled => -(e?.Amount ?? 0),
                _ => null,
            },
            IngresoPrevisto = d.Income,
            Xp = outcome == TripOutcome.Delivered ? e?.Xp : null,
            Multas = d.Fines,
            Peajes = d.Tolls,
            EmpresaOrigen = d.OriginCompany,
            EmpresaDestino = d.DestinationCompany,
            CargaMasaKg = Math.Round(d.CargoMassKg),
            CargaDano = Math.Round(Math.Clamp(
                e is not null && e.Type == EventType.Delivered ? e.CargoDamage : d.CargoDamage, 0, 1), 4),
            DistanciaPlaneadaKm = d.PlannedKm,
            CamionMarca = NullIfEmpty(d.TruckBrand),
            CamionModelo = NullIfEmpty(d.TruckName),
            CamionId = NullIfEmpty(d.TruckId),
            Matricula = NullIfEmpty(d.Plate),
            CombustibleUsadoL = Math.Round(d.FuelUsedL, 1),
            VelocidadMaxKmh = Math.Round(d.MaxSpeedKmh, 1),
            TrabajoEspecial = d.Special,
            Mercado = NullIfEmpty(d.Market),
            VersionTracker = _version,
            DatosExtra = new Dictionary<string, object?>
            {
                ["km_medidos_tracker"] = Math.Round(d.Km, 1),
                ["num_multas"] = d.FineCount,
                ["ferry_tren"] = d.Transport,
            },
        };

        // Lo que aún no tiene campo propio va en datos_extra.
        row.DatosExtra["tipo_trabajo"] = TipoTrabajo(d.Kind);
        // Only non-freight trips carry the game config and job attributes.
        if (d.Kind != JobKind.Freight)
        {
            if (!string.IsNullOrEmpty(d.ConfigId)) row.DatosExtra["config_juego"] = d.ConfigId;
            if (d.JobAttrs.Count > 0) row.DatosExtra["atributos_trabajo"] = d.JobAttrs;
        }
        if (d.IsBus)
        {
            // When a bus trip has any non-halt stop, the halt stops are left out.
            var paradas = ParadasVisibles(d);
            row.DatosExtra["paradas"] = paradas;
            row.DatosExtra["num_paradas"] = paradas.Count;
            var etapas = EtapasBus(d.JobAttrs);
            if (etapas > 0)
            {
                row.DatosExtra["etapas"] = etapas;
                // Example: two stages with planned boardings "10" and "x" give 10, because values
                // that do not parse count as 0.
                row.DatosExtra["pasajeros_previstos"] = Enumerable.Range(0, etapas)
                    .Sum(i => int.TryParse(
                            Attr(d.JobAttrs, $"source_stop.entering_passengers.planned[{i}]"), out var n)
                        ? n : 0);
            }
            if (e?.Attrs is { } fin)
            {
                // Parsed with the invariant culture, so a value like "0.85" reads the same on any
                // system locale.
                if (fin.TryGetValue("passenger.satisfaction", out var sat)
                    && double.TryParse(sat, NumberStyles.Float, CultureInfo.InvariantCulture, out var satD))
                    row.DatosExtra["satisfaccion_pasajeros"] = Math.Round(satD, 3);
                if (fin.TryGetValue("delivery.time", out var t))
                    row.DatosExtra["tiempo_entrega_juego"] = t;
            }
        }
        if (d.EventosJuego.Count > 0) row.DatosExtra["eventos_juego"] = d.EventosJuego;
        // Skipped for abandoned trips and for events with an empty id.
        if (e?.Id is { Length: > 0 } fevento) row.DatosExtra["evento_fin"] = fevento;

        // Estacionamiento y carga automáticos al entregar.
        if (e is not null && e.Type == EventType.Delivered)
        {
            row.DatosExtra["auto_park"] = e.AutoPark;
            row.DatosExtra["auto_load"] = e.AutoLoad;
        }

        // The first matching arm wins. A cancelled trip with SubirCancelados on falls through to
        // the later checks. Abandoned trips always stay local. Example: a delivered single-player
        // trip with SoloTruckersMp on gets the TruckersMP note.
        string? skip = outcome switch
        {
            TripOutcome.Cancelled when !_settings.SubirCancelados =>
                "Trabajo cancelado: queda solo en tu historial local.",
            TripOutcome.Abandoned => (reason ?? "Trabajo sin entregar."),
            _ when _settings.SoloTruckersMp && !d.IsTruckersMp =>
                "Viaje en un jugador: solo se suben viajes de TruckersMP.",
            _ when km <= 0 => "No se registraron km.",
            _ when km > KmMaximosRazonables => $"Km fuera de rango ({km:0}).",
            _ => null,
        };

        // A null skip means Pending (queued for upload); otherwise NotUploaded, with the reason as
        // the note.
        var item = new LocalTrip { Row = row, Owner = d.Owner, Status = skip is null ? UploadStatus.Pending : UploadStatus.NotUploaded, Note = skip };
        Log.Info($"Viaje terminado ({outcome}, {TipoTrabajo(d.Kind)}): {row.RutaOrigen} → {row.RutaDestino}, {row.KmRecorridos} km, ganancia {row.Ganancia}. {skip}");

        // The skip reason is appended only to delivered results; the other outcomes already
        // explain themselves.
        LastResult = outcome switch
        {
            TripOutcome.Delivered =>
                (d.IsBus ? "¡Ruta de bus completada! " : "¡Entregado! ")
                + $"{row.RutaOrigen} → {row.RutaDestino} · {row.KmRecorridos:0} km · {row.Ganancia:N0}",
            TripOutcome.Cancelled => "Trabajo cancelado.",
            _ => (reason ?? "Trabajo terminado."),
        } + (skip is not null && outcome == TripOutcome.Delivered ? " · " + skip : "");

        // Raised last, after all state is reset, so a handler sees no current trip.
        TripFinished?.Invoke(item, skip is null);
    }

    /// <summary>
    /// force bypasses the 10 s throttle. _lastSave advances even if writing fails, and failures are
    /// logged, not thrown.
    /// </summary>
    private void SaveDraft(DateTime now, bool force = false)
    {
        if (_draft is null || (!force && now - _lastSave < SaveEvery)) return;
        _lastSave = now;
        try { Json.Save(Paths.Draft, _draft); }
        catch (Exception ex) { Log.Error("Guardando viaje en curso", ex); }
    }

    private void SetStatus(TrackerStatus s, string text)
    {
        // Changed only fires when the status or text actually differs.
        if (Status == s && StatusText == text) return;
        Status = s;
        StatusText = text;
        Changed?.Invoke();
    }

    /// <summary>
    /// Whitespace-only strings count as empty too.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static void TryDelete(string p)
    {
        // Any exception is ignored; a file left behind would be read back by the next constructor
        // call that loads the draft.
        try { File.Delete(p); } catch { }
    }
}
