// Stand-in for the tracker's Supabase project, so that it can run where Supabase can't be had:
// GoTrue sign-in under /auth/v1 and the PostgREST tables viajes, profiles and tracker_version under
// /rest/v1, only as far as SupabaseAuth and SupabaseApi call them, with the data in memory.
// Settings (command line or environment): --urls http://127.0.0.1:54321; --ConfirmarCorreo=true
// makes a signup wait for an e-mail confirmation that never comes; --DuracionToken=N gives access
// tokens N seconds of life (3600 by default). tracker_version is read from tracker_version.json in
// the content root (this folder, under dotnet run) on every request: edit it to offer an update.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var confirmar = app.Configuration.GetValue("ConfirmarCorreo", false);
var duracion = app.Configuration.GetValue("DuracionToken", 3600);
var versionFile = Path.Combine(app.Environment.ContentRootPath, "tracker_version.json");

var gate = new object();
var users = new List<User>();
var access = new Dictionary<string, (User User, DateTime Expires)>();
var refresh = new Dictionary<string, User>();   // each refresh token is good once
var viajes = new List<JsonObject>();
var profiles = new List<JsonObject>();
var nextId = 1;

IResult Error(int code, string key, string text) => Results.Json(new Dictionary<string, string> { [key] = text }, statusCode: code);

JsonObject Session(User u)
{
    string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    var (at, rt) = (Token(), Token());
    access[at] = (u, DateTime.UtcNow.AddSeconds(duracion));
    refresh[rt] = u;
    return new JsonObject
    {
        ["access_token"] = at, ["token_type"] = "bearer", ["refresh_token"] = rt, ["expires_in"] = duracion,
        ["user"] = new JsonObject { ["id"] = u.Id, ["email"] = u.Email },
    };
}

// Who a /rest/v1 request acts as: a live access token is its user, the anon key is nobody (""),
// anything else is null (401).
string? Caller(HttpRequest req)
{
    var bearer = req.Headers.Authorization.ToString();
    var token = bearer.StartsWith("Bearer ") ? bearer[7..] : "";
    if (token == req.Headers["apikey"].ToString()) return "";
    return access.TryGetValue(token, out var a) && a.Expires > DateTime.UtcNow ? a.User.Id : null;
}

// A value as PostgREST compares it in a filter: text without quotes, numbers and booleans as written.
string Text(JsonNode? n) => n is null ? "null" : n.GetValueKind() == System.Text.Json.JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();

int Compare(JsonNode? a, JsonNode? b) =>
    a?.GetValueKind() == System.Text.Json.JsonValueKind.Number && b?.GetValueKind() == System.Text.Json.JsonValueKind.Number
        ? a.GetValue<double>().CompareTo(b.GetValue<double>())
        : string.CompareOrdinal(a is null ? "" : Text(a), b is null ? "" : Text(b));

app.Use(async (ctx, next) =>
{
    if (string.IsNullOrEmpty(ctx.Request.Headers["apikey"]))
        await Error(401, "message", "No API key found in request").ExecuteAsync(ctx);
    else await next();
});

app.MapPost("/auth/v1/signup", async (HttpRequest req) =>
{
    var b = await JsonNode.ParseAsync(req.Body);
    var (email, password) = ((string?)b?["email"] ?? "", (string?)b?["password"] ?? "");
    lock (gate)
    {
        if (users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            return Error(422, "msg", "User already registered");
        var u = new User(Guid.NewGuid().ToString(), email, password, !confirmar);
        users.Add(u);
        profiles.Add(new JsonObject
        {
            ["id"] = u.Id, ["full_name"] = (string?)b?["data"]?["full_name"], ["email"] = email,
            ["role"] = "conductor", ["avatar_url"] = null, ["tmp_profile"] = null,
        });
        return Results.Json(u.Confirmed ? Session(u) : new JsonObject { ["id"] = u.Id, ["email"] = u.Email });
    }
});

app.MapPost("/auth/v1/token", async (HttpRequest req, string grant_type) =>
{
    var b = await JsonNode.ParseAsync(req.Body);
    lock (gate)
    {
        if (grant_type == "password")
        {
            var u = users.FirstOrDefault(u => u.Email.Equals((string?)b?["email"], StringComparison.OrdinalIgnoreCase)
                                              && u.Password == (string?)b?["password"]);
            if (u is null) return Error(400, "error_description", "Invalid login credentials");
            return u.Confirmed ? Results.Json(Session(u)) : Error(400, "error_description", "Email not confirmed");
        }
        if (grant_type == "refresh_token")
            return refresh.Remove((string?)b?["refresh_token"] ?? "", out var u)
                ? Results.Json(Session(u)) : Error(400, "error_description", "Invalid Refresh Token: Refresh Token Not Found");
        return Error(400, "error_description", "unsupported_grant_type");
    }
});

app.MapGet("/rest/v1/{table}", (HttpRequest req, string table) =>
{
    lock (gate)
    {
        var who = Caller(req);
        if (who is null) return Error(401, "message", "JWT expired");
        IEnumerable<JsonObject>? rows = table switch
        {
            "viajes" => viajes.Where(r => Text(r["conductor_id"]) == who),
            "profiles" => profiles.Where(r => Text(r["id"]) == who),
            "tracker_version" => JsonNode.Parse(File.ReadAllText(versionFile))!.AsArray().Select(n => n!.AsObject()),
            _ => null,
        };
        if (rows is null) return Error(404, "message", $"relation \"public.{table}\" does not exist");
        string[]? columns = null;
        var limit = int.MaxValue;
        foreach (var (key, value) in req.Query.Select(q => (q.Key, q.Value.ToString())))
        {
            if (key == "select") columns = value == "*" ? null : value.Split(',');
            else if (key == "limit") limit = int.Parse(value);
            else if (key == "order")
            {
                var col = value[..value.LastIndexOf('.')];
                rows = value.EndsWith(".desc")
                    ? rows.OrderByDescending(r => r[col], Comparer<JsonNode?>.Create(Compare))
                    : rows.OrderBy(r => r[col], Comparer<JsonNode?>.Create(Compare));
            }
            else if (value.StartsWith("eq.")) rows = rows.Where(r => Text(r[key]) == value[3..]);
        }
        var result = new JsonArray();
        foreach (var r in rows.Take(limit).ToList())
            result.Add(columns is null ? r.DeepClone() : new JsonObject(columns.Select(c =>
                KeyValuePair.Create(c, r[c]?.DeepClone()))));
        return Results.Content(result.ToJsonString(), "application/json");
    }
});

app.MapPost("/rest/v1/viajes", async (HttpRequest req) =>
{
    if (await JsonNode.ParseAsync(req.Body) is not JsonObject row) return Error(400, "message", "Se esperaba un objeto JSON.");
    lock (gate)
    {
        var who = Caller(req);
        if (who is null) return Error(401, "message", "JWT expired");
        if (who == "" || Text(row["conductor_id"]) != who)
            return Error(403, "message", "new row violates row-level security policy for table \"viajes\"");
        row["id"] = nextId++;
        viajes.Add(row);
        return req.Headers["Prefer"].ToString().Contains("return=minimal")
            ? Results.StatusCode(201) : Results.Json(new JsonArray(row.DeepClone()), statusCode: 201);
    }
});

app.Run();

record User(string Id, string Email, string Password, bool Confirmed);
