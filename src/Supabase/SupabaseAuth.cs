using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PELDENIX.Tracker2.Supabase;

// Login against Supabase with EMAIL + PASSWORD — the same account the web app uses. Talks straight to GoTrue over HTTPS.
public sealed class SupabaseAuth
{
    /// <summary>
    /// Used for every Auth request.
    /// </summary>
    private readonly HttpClient _http;

    public Session? Current { get; private set; }
    public string? UserId => Current?.User?.Id;
    public string? Email => Current?.User?.Email;
    public event Action? Changed;

    public SupabaseAuth(HttpClient http) { _http = http; }

    // sign in with email + password — the same account the web app uses. -> (ok, error?)
    public async Task<(bool ok, string? error)> LoginAsync(string email, string password)
    {
        // The password grant sends the email and password as a JSON body. On failure the previous
        // session is left as it was.
        var (s, err) = await TokenAsync("password", new { email, password });
        if (s == null) return (false, err);
        SetSession(s);
        return (true, null);
    }

    // create the pilot's account in Supabase Auth (emailed confirmation, same as the web signup). -> (ok, needsConfirmation, error?)
    public async Task<(bool ok, bool needsConfirmation, string? error)> RegisterAsync(string email, string password, string fullName)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, SupabaseConfig.Url + "/auth/v1/signup")
            { Content = JsonContent.Create(new { email, password, data = new { full_name = fullName } }) };
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, false, ErrorText(body, resp));
            // Signup returns a session with an access token only when email confirmation is off.
            // Otherwise there is no token, and the result is treated as pending.
            var s = JsonSerializer.Deserialize<Session>(body);
            if (s != null && !string.IsNullOrEmpty(s.AccessToken)) { SetSession(s); return (true, false, null); }   // email confirmation off -> signed in
            return (true, true, null);   // pending email confirmation
        }
        catch (Exception ex) { return (false, false, "No se pudo conectar: " + ex.Message); }
    }

    public async Task<bool> TryRestoreAsync()
    {
        var rt = TokenStore.Load();
        // With no saved token, no network call is made and the pilot stays signed out.
        if (string.IsNullOrEmpty(rt)) return false;
        return await RefreshAsync(rt);
    }

    // A valid access token, refreshing if expired. Overlapping refreshes are SERIALIZED by _refreshLock
    // (one refresh, the rest reuse).
    public async Task<string?> GetAccessTokenAsync()
    {
        if (Current == null) return null;
        // A failed refresh may have set Current to null, which is why the next line reads it with
        // ?.
        if (Current.IsExpired && !await RefreshAsync()) return null;
        return Current?.AccessToken;
    }

    // serializes refresh: a token is SINGLE-USE — if two callers both refresh, the loser's
    // token is rotated-out -> Auth 400 -> we'd set Current=null and sign the pilot out while still logged in
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public async Task<bool> RefreshAsync(string? refreshToken = null)
    {
        await _refreshLock.WaitAsync();
        try
        {
            // An explicit token, as from TryRestoreAsync, skips this shortcut and always goes to
            // the server.
            if (refreshToken == null && Current != null && !Current.IsExpired) return true;   // another call just refreshed it
            // The in-memory session is used first and the saved file only as a fallback.
            refreshToken ??= Current?.RefreshToken ?? TokenStore.Load();
            if (string.IsNullOrEmpty(refreshToken)) return false;   // no refresh token to refresh with — nothing changed
            var held = Current;
            var (s, error) = await TokenAsync("refresh_token", new { refresh_token = refreshToken });
            // A sign-out or sign-in while the request was out wins over its answer.
            if (Current != held) return false;
            if (s == null)
            {
                // a connection failure keeps the session; only a real rejection by Auth signs out.
                if (error != null && !error.StartsWith("No se pudo conectar")) { TokenStore.Clear(); Current = null; Changed?.Invoke(); }
                return false;
            }
            SetSession(s);
            return true;
        }
        finally { _refreshLock.Release(); }
    }

    public void Logout()
    {
        Current = null;
        TokenStore.Clear();
        Changed?.Invoke();
    }

    /// <summary>Grant returns a Session; a null error means success.</summary>
    private async Task<(Session? session, string? error)> TokenAsync(string grant, object payload)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, SupabaseConfig.Url + "/auth/v1/token?grant_type=" + grant)
            { Content = JsonContent.Create(payload) };
            req.Headers.Add("apikey", SupabaseConfig.AnonKey);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (null, ErrorText(body, resp));
            var s = JsonSerializer.Deserialize<Session>(body);
            // A 2xx reply without an access token counts as a rejection, not a connection failure,
            // so on refresh it signs out.
            return string.IsNullOrEmpty(s?.AccessToken) ? (null, "Respuesta inválida del servidor.") : (s, null);
        }
        catch (Exception ex) { return (null, "No se pudo conectar: " + ex.Message); }
    }

    private void SetSession(Session s)
    {
        // Stamped on every sign-in, confirmed signup and refresh.
        s.ObtainedUtc = DateTime.UtcNow;
        Current = s;
        // The saved token is overwritten each time, because the previous refresh token is
        // single-use once rotated.
        TokenStore.Save(s.RefreshToken);
        Changed?.Invoke();
    }

    // GoTrue returns {"error_description":..} or {"msg":..} or {"message":..}
    internal static string ErrorText(string body, HttpResponseMessage resp)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            foreach (var k in new[] { "error_description", "msg", "message" })
                if (doc.RootElement.TryGetProperty(k, out var v) && v.GetString() is { } t) return Traducir(t);
        }
        catch { }
        // For example, a 500 with an unreadable body gives "Error 500".
        return $"Error {(int)resp.StatusCode}";
    }

    // map the common GoTrue messages to Spanish
    private static string Traducir(string t) => t switch
    {
        "Invalid login credentials" => "Correo o contraseña incorrectos.",
        "Email not confirmed" => "Confirma tu correo antes de entrar (revisa tu bandeja).",
        "User already registered" => "Ese correo ya tiene una cuenta.",
        _ => t,
    };
}
