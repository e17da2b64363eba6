/*
 * Holds the Supabase endpoint settings and the JSON shapes exchanged with it: the auth session and
 * its user, a profile row and the release row read by the update check. JsonPropertyName maps each
 * snake_case field to a property; unset string fields default to empty or null. The URL can be
 * overridden at startup through an environment variable.
 */
using System.Text.Json.Serialization;

namespace PELDENIX.Tracker2.Supabase;

/// <summary>
/// Configuración de Supabase.
/// </summary>
public sealed class SupabaseConfig
{
    /// <summary>
    /// SUPABASE_URL, when set, points the tracker at another server (the stand-in in stubs/).
    /// </summary>
    public static readonly string Url =
        Environment.GetEnvironmentVariable("SUPABASE_URL") ?? "https://YOUR_PROJECT_REF.supabase.co";
    /// <summary>
    /// Sent as the apikey header on every request, and also as the bearer token when there is no
    /// session.
    /// </summary>
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    public const string WebUrl = "https://tracker-web.example";
}

public sealed class Session
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Lifetime counted from ObtainedUtc, not from when the server issued the token.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }       // segundos
    [JsonPropertyName("user")] public SessionUser? User { get; set; }
    /// <summary>
    /// Not part of the JSON, so it keeps the time the object was created, which for a deserialized
    /// session is when it was read.
    /// </summary>
    [JsonIgnore] public DateTime ObtainedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Expires 60 seconds early to leave a margin. Example: ExpiresIn 3600 makes it expired 3540
    /// seconds after ObtainedUtc; ExpiresIn 0 makes it expired at once.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow >= ObtainedUtc.AddSeconds(ExpiresIn - 60);
}

public sealed class SessionUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}

public sealed class Profile
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("full_name")] public string? FullName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("tmp_profile")] public string? TmpProfile { get; set; }
}

public sealed class VersionInfo
{
    /// <summary>
    /// "0.0.0" stays if the row has no version field.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0";
    [JsonPropertyName("url_descarga")] public string? UrlDescarga { get; set; }
    [JsonPropertyName("notas")] public string? Notas { get; set; }
    [JsonPropertyName("obligatoria")] public bool Obligatoria { get; set; }
}
