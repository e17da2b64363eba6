/*
 * Wraps the Supabase REST endpoints the tracker uses: uploading a trip, reading the signed-in
 * driver's profile and history, and checking for a newer release. Each call except the update
 * check first asks SupabaseAuth for an access token and the user id, and stops early if either is
 * missing. Every request is built by Request, which adds the anon key header and a bearer token.
 * Reads go through GetAsync, which turns any failure into null. Upload failures are sorted into
 * AuthNeeded, Retry or Rejected so the caller can decide whether to try again.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELDENIX.Tracker2.Trips;

namespace PELDENIX.Tracker2.Supabase;

/// <summary>
/// API: insert de viajes, perfil, historial, actualización. La credencial es el
/// access token de la sesión; sin sesión no hay insert.
/// </summary>
public sealed class SupabaseApi
{
    /// <summary>
    /// Column list passed as the PostgREST select for history, so only these fields come back.
    /// </summary>
    private const string HistorySelect = "id,ruta_origen,ruta_destino,km_recorridos,duracion_segundos,juego,carga,fecha_inicio,fecha_fin,"
        + "servidor_tmp,estado,ganancia,xp,multas,peajes,empresa_origen,empresa_destino,carga_masa_kg,carga_dano,"
        + "camion_marca,camion_modelo,matricula,combustible_usado_l,velocidad_max_kmh,waypoints,datos_extra";
    private readonly HttpClient _http;
    private readonly SupabaseAuth _auth;
    /// <summary>
    /// Properties left null in a TripRow are omitted from the insert body instead of being sent as
    /// JSON nulls.
    /// </summary>
    private static readonly JsonSerializerOptions RowJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public SupabaseApi(HttpClient http, SupabaseAuth auth) { _http = http; _auth = auth; }

    public async Task<(InsertResult Result, string? Error)> InsertTripAsync(TripRow row)
    {
        var token = await _auth.GetAccessTokenAsync();
        // Both a token and a user id are required; without either, nothing is sent and the result
        // is AuthNeeded.
        if (token == null || _auth.UserId == null)
            return (InsertResult.AuthNeeded, "Inicia sesión para subir tus viajes.");
        // Overwrites whatever driver id the caller set, so the inserted row always carries the
        // signed-in user's id; the caller's row object is modified.
        row.ConductorId = _auth.UserId;
        try
        {
            var req = Request(HttpMethod.Post, "/rest/v1/viajes", token);
            req.Content = new StringContent(JsonSerializer.Serialize(row, RowJson), Encoding.UTF8, "application/json");
            // With return=minimal the server sends no row back, so success is judged only by the
            // status code.
            req.Headers.Add("Prefer", "return=minimal");
            // Any exception while sending or reading, such as a lost connection, is caught below
            // and reported as Retry.
            var res = await _http.SendAsync(req);
            if (res.IsSuccessStatusCode) return (InsertResult.Ok, null);
            var body = await res.Content.ReadAsStringAsync();
            var msg = SupabaseAuth.ErrorText(body, res);
            // Example: 401 gives AuthNeeded, 503, 408 or 429 give Retry, and 400, 403 or 409 give
            // Rejected.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (InsertResult.AuthNeeded, msg);
            // 5xx / 408 / 429 → reintentar; el resto (validación, RLS…) rechazado
            return res.StatusCode >= System.Net.HttpStatusCode.InternalServerError
                || res.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                || res.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                ? (InsertResult.Retry, msg) : (InsertResult.Rejected, msg);
        }
        catch (Exception e) { return (InsertResult.Retry, $"Sin conexión: {e.Message}"); }
    }

    /// <summary>
    /// Returns null when not signed in, when the request fails, or when no profile row matches.
    /// </summary>
    public async Task<Profile?> GetProfileAsync()
    {
        var token = await _auth.GetAccessTokenAsync();
        if (token == null || _auth.UserId == null) return null;
        // The server always answers with an array, so it is read as a list and only the first row
        // is kept.
        var rows = await GetAsync<List<Profile>>(
            $"/rest/v1/profiles?id=eq.{_auth.UserId}&select=id,full_name,email,avatar_url,role,tmp_profile&limit=1", token);
        return rows?.FirstOrDefault();
    }

    /// <summary>Historial del propio conductor.</summary>
    public async Task<JsonElement?> GetHistoryAsync(int limit = 200)
    {
        var token = await _auth.GetAccessTokenAsync();
        if (token == null || _auth.UserId == null) return null;
        // Returns the raw JSON array, newest first by fecha_fin and capped at limit rows, or null
        // when not signed in or on failure.
        return await GetAsync<JsonElement?>(
            $"/rest/v1/viajes?conductor_id=eq.{_auth.UserId}&select={HistorySelect}&order=fecha_fin.desc&limit={limit}", token);
    }

    /// <summary>Revisa si hay una versión más reciente que la actual.</summary>
    public async Task<VersionInfo?> CheckUpdateAsync(Version current)
    {
        // A null token makes Request use the anon key as bearer, so this works without a session;
        // only the row with id 1 is read.
        var rows = await GetAsync<List<VersionInfo>>(
            "/rest/v1/tracker_version?id=eq.1&select=version,url_descarga,notas,obligatoria&limit=1", null);
        var v = rows?.FirstOrDefault();
        if (v == null) return null;
        // Pads to three parts before parsing, because Version.TryParse rejects a single number and
        // "2.1" would compare lower than "2.1.0". Example: "2" becomes "2.0.0", "2.1" becomes
        // "2.1.0", "2.1.3" stays.
        var norm = v.Version.Split('.').Length switch { 1 => v.Version + ".0.0", 2 => v.Version + ".0", _ => v.Version };
        // Returns the row only when the remote version parses and is strictly greater; an
        // unparsable version counts as no update.
        return Version.TryParse(norm, out var latest) && latest > current ? v : null;
    }

    /// <summary>
    /// Yields default (null for these types) on a non-success status, bad JSON or any exception;
    /// only exceptions are logged, under the path without its query string.
    /// </summary>
    private async Task<T?> GetAsync<T>(string path, string? token)
    {
        try
        {
            var res = await _http.SendAsync(Request(HttpMethod.Get, path, token));
            if (!res.IsSuccessStatusCode) return default;
            return JsonSerializer.Deserialize<T>(await res.Content.ReadAsStringAsync());
        }
        catch (Exception e) { Log.Error("GET " + path.Split('?')[0], e); return default; }
    }

    private static HttpRequestMessage Request(HttpMethod m, string path, string? token)
    {
        // Plain concatenation, so path must start with "/".
        var req = new HttpRequestMessage(m, SupabaseConfig.Url + path);
        req.Headers.Add("apikey", SupabaseConfig.AnonKey);
        // Falls back to the anon key as bearer when no session token is given.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? SupabaseConfig.AnonKey);
        return req;
    }
}
