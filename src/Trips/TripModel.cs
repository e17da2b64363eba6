using System.Text.Json.Serialization;
using PELDENIX.Tracker2.Telemetry;

namespace PELDENIX.Tracker2.Trips;

/// <summary>
/// Un viaje completo tal y como se sube a la base de datos. Los nombres JSON
/// son los de las columnas de la tabla.
/// </summary>
public sealed class TripRow
{
    /// <summary>
    /// Only "ets2" or "ats", matching the game mapping used in the window.
    /// </summary>
    [JsonPropertyName("juego")] public string Juego { get; set; } = "ets2";     // 'ets2' | 'ats'
    [JsonPropertyName("conductor_id")] public string? ConductorId { get; set; }
    [JsonPropertyName("ruta_origen")] public string? RutaOrigen { get; set; }
    [JsonPropertyName("ruta_destino")] public string? RutaDestino { get; set; }
    /// <summary>
    /// Distance in kilometres, with duration in whole seconds below.
    /// </summary>
    [JsonPropertyName("km_recorridos")] public double KmRecorridos { get; set; }
    [JsonPropertyName("duracion_segundos")] public int DuracionSegundos { get; set; }
    [JsonPropertyName("servidor_tmp")] public string? ServidorTmp { get; set; }
    [JsonPropertyName("carga")] public string? Carga { get; set; }
    /// <summary>
    /// The draft's start time is kept in UTC.
    /// </summary>
    [JsonPropertyName("fecha_inicio")] public DateTime FechaInicio { get; set; }
    [JsonPropertyName("fecha_fin")] public DateTime FechaFin { get; set; }
    [JsonPropertyName("waypoints")] public List<double[]>? Waypoints { get; set; }
    [JsonPropertyName("estado")] public string? Estado { get; set; }
    /// <summary>
    /// Money and count columns are nullable, so they can be sent empty when the game gives no
    /// value.
    /// </summary>
    [JsonPropertyName("ganancia")] public long? Ganancia { get; set; }
    [JsonPropertyName("ingreso_previsto")] public long? IngresoPrevisto { get; set; }
    [JsonPropertyName("xp")] public int? Xp { get; set; }
    [JsonPropertyName("multas")] public long? Multas { get; set; }
    [JsonPropertyName("peajes")] public long? Peajes { get; set; }
    [JsonPropertyName("empresa_origen")] public string? EmpresaOrigen { get; set; }
    [JsonPropertyName("empresa_destino")] public string? EmpresaDestino { get; set; }
    [JsonPropertyName("carga_id")] public string? CargaId { get; set; }
    [JsonPropertyName("carga_masa_kg")] public double? CargaMasaKg { get; set; }
    [JsonPropertyName("carga_dano")] public double? CargaDano { get; set; }
    [JsonPropertyName("distancia_planeada_km")] public double? DistanciaPlaneadaKm { get; set; }
    [JsonPropertyName("camion_marca")] public string? CamionMarca { get; set; }
    [JsonPropertyName("camion_modelo")] public string? CamionModelo { get; set; }
    [JsonPropertyName("camion_id")] public string? CamionId { get; set; }
    [JsonPropertyName("matricula")] public string? Matricula { get; set; }
    [JsonPropertyName("combustible_usado_l")] public double? CombustibleUsadoL { get; set; }
    [JsonPropertyName("velocidad_max_kmh")] public double? VelocidadMaxKmh { get; set; }
    [JsonPropertyName("trabajo_especial")] public bool? TrabajoEspecial { get; set; }
    [JsonPropertyName("mercado")] public string? Mercado { get; set; }
    /// <summary>Quién subió el viaje.</summary>
    [JsonPropertyName("fuente")] public string Fuente { get; set; } = "tracker_windows";
    /// <summary>
    /// Free-form extra data whose values can be of any JSON type, including null.
    /// </summary>
    [JsonPropertyName("datos_extra")] public Dictionary<string, object?>? DatosExtra { get; set; }
    /// <summary>Versión del Tracker que subió esta fila.</summary>
    [JsonPropertyName("version_tracker")] public string? VersionTracker { get; set; }
}

/// <summary>
/// Viaje en curso mientras se registra, antes de convertirse en <see cref="TripRow"/>.
/// </summary>
public sealed class TripDraft
{
    public GameId Game { get; set; }
    public DateTime StartedUtc { get; set; }
    public double Km { get; set; }
    /// <summary>
    /// Null until the first reading is stored. The same holds for LastFuel.
    /// </summary>
    public double? LastOdometer { get; set; }
    public double FuelUsedL { get; set; }
    public double? LastFuel { get; set; }
    public double MaxSpeedKmh { get; set; }
    public long Fines { get; set; }
    public long Tolls { get; set; }
    public long Transport { get; set; }
    public int FineCount { get; set; }
    public bool IsTruckersMp { get; set; }
    public string? Owner { get; set; }
    public double CargoMassKg { get; set; }
    public long Income { get; set; }
    public double PlannedKm { get; set; }
    public bool Special { get; set; }
    public double CargoDamage { get; set; }
    public DateTime LastWaypointUtc { get; set; }
    /// <summary>
    /// Null while the truck is not stopped.
    /// </summary>
    public DateTime? DetenidoDesde { get; set; }
    public bool DetencionAnotada { get; set; }
    /// <summary>
    /// Derived from Kind rather than stored, so it cannot drift from it.
    /// </summary>
    public bool IsBus => Kind == JobKind.Bus;
    public string JobKey { get; set; } = "";
    public string Origin { get; set; } = "";
    public string OriginCompany { get; set; } = "";
    public string Destination { get; set; } = "";
    public string DestinationCompany { get; set; } = "";
    public string Cargo { get; set; } = "";
    public string CargoId { get; set; } = "";
    public string Market { get; set; } = "";
    public string TruckBrand { get; set; } = "";
    public string TruckName { get; set; } = "";
    public string TruckId { get; set; } = "";
    public string Plate { get; set; } = "";
    /// <summary>
    /// Collections start empty, never null, so readers such as the state push can use Count and
    /// iterate without null checks.
    /// </summary>
    public List<double[]> Waypoints { get; set; } = new();
    public JobKind Kind { get; set; } = JobKind.Freight;
    public string ConfigId { get; set; } = "";
    /// <summary>
    /// Raw job attributes as text pairs. The number of bus stages is read from here.
    /// </summary>
    public Dictionary<string, string> JobAttrs { get; set; } = new();
    public List<Parada> Paradas { get; set; } = new();
    public List<Dictionary<string, object?>> EventosJuego { get; set; } = new();
    public List<int> EtapasSalidas { get; set; } = new();
}

/// <summary>
/// Parada de un viaje de autobús (o evento del juego, o detención), guardada en el
/// borrador y subida dentro de datos_extra.paradas.
/// </summary>
public sealed class Parada
{
    /// <summary>"juego" (salida/llegada del trabajo), "evento" o "detenido".</summary>
    [JsonPropertyName("fuente")] public string Fuente { get; set; } = "";
    [JsonPropertyName("evento")] public string? Evento { get; set; }
    [JsonPropertyName("ciudad")] public string? Ciudad { get; set; }
    [JsonPropertyName("datos")] public Dictionary<string, string>? Datos { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("z")] public double Z { get; set; }
    [JsonPropertyName("km")] public double Km { get; set; }
    [JsonPropertyName("hora_utc")] public DateTime HoraUtc { get; set; }
    /// <summary>Solo en las detenciones: segundos parado.</summary>
    [JsonPropertyName("duracion_s")] public int? DuracionS { get; set; }
}

/// <summary>
/// Viaje terminado tal y como lo guarda el historial local y la cola de subida.
/// </summary>
public sealed class LocalTrip
{
    /// <summary>Nombre de su fichero en la carpeta de pendientes.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public TripRow Row { get; set; } = new();
    /// <summary>
    /// Usuario que tenía la sesión al empezar el viaje; null si no había ninguna.
    /// </summary>
    public string? Owner { get; set; }
    public UploadStatus Status { get; set; }
    /// <summary>Motivo de no subirlo, o el último error al intentarlo.</summary>
    public string? Note { get; set; }
}
