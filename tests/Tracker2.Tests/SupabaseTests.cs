/*
 * Drives the sign-in client and the data API against FakeServer.Client. Its handler receives each
 * request with its body and returns a status code and a body, and the returned tuple gives the
 * auth client, the API and the fake. Sign-in with "buena" succeeds even where the handler answers
 * 404 to everything, so the fake answers sign-in and refresh itself. The API calls depend on the
 * session held by the same auth client.
 */
using PELDENIX.Tracker2.Supabase;

namespace PELDENIX.Tracker2.Tests;

public sealed class SupabaseTests : TempRoot
{
    [Fact]
    public async Task Login_holds_the_session_and_a_refused_one_says_why_in_spanish()
    {
        var (auth, _, _) = FakeServer.Client((_, _) => (404, ""));
        var changed = 0;
        auth.Changed += () => changed++;

        // A refused sign-in leaves no session and, as the counter below shows, raises no Changed.
        Assert.Equal((false, "Correo o contraseña incorrectos."), await auth.LoginAsync("a@x.es", "mala"));
        Assert.Null(auth.Current);
        Assert.Equal((true, (string?)null), await auth.LoginAsync("a@x.es", "buena"));
        Assert.Equal(("u1", "u1@x.es", 1), (auth.UserId, auth.Email, changed));
    }

    [Fact]
    public async Task Register_signs_in_at_once_or_waits_for_the_confirmation()
    {
        // Only a signup request that carries the full name gets the given answer; the helper
        // returns the register result and whether a session was kept.
        async Task<((bool, bool, string?), bool)> Register(int code, string body)
        {
            var (auth, _, _) = FakeServer.Client((r, b) =>
                r.RequestUri!.AbsolutePath == "/auth/v1/signup" && b.Contains("\"full_name\":\"Ana\"") ? (code, body) : (404, ""));
            return (await auth.RegisterAsync("a@x.es", "pw", "Ana"), auth.Current != null);
        }

        // A body with a session signs in at once. A bare user means confirmation is pending and no
        // session is kept. A 422 becomes the Spanish message.
        Assert.Equal(((true, false, null), true), await Register(200, FakeServer.Session("u2")));
        Assert.Equal(((true, true, null), false), await Register(200, """{"id":"u2","email":"a@x.es"}"""));
        Assert.Equal(((false, false, "Ese correo ya tiene una cuenta."), false), await Register(422, """{"msg":"User already registered"}"""));
    }

    [Fact]
    public async Task An_expired_session_is_refreshed_and_only_a_refusal_signs_out()
    {
        var (auth, _, fake) = FakeServer.Client((_, _) => (404, ""));
        await auth.LoginAsync("a@x.es", "buena");
        var first = auth.Current!.AccessToken;
        // Backdating the session by two hours makes the token stale, so GetAccessTokenAsync must
        // refresh it and return a different token.
        auth.Current.ObtainedUtc = DateTime.UtcNow.AddHours(-2);
        var second = await auth.GetAccessTokenAsync();
        Assert.NotNull(second);
        Assert.NotEqual(first, second);

        auth.Current.ObtainedUtc = DateTime.UtcNow.AddHours(-2);
        // With the fake offline the refresh cannot get an answer: no token is returned, but the
        // session stays for a later try.
        fake.Offline = true;
        Assert.Null(await auth.GetAccessTokenAsync());
        Assert.NotNull(auth.Current);

        fake.Offline = false;
        // A refresh token that the server refuses ends the session and raises Changed.
        auth.Current.RefreshToken = "mala";
        var changed = false;
        auth.Changed += () => changed = true;
        Assert.Null(await auth.GetAccessTokenAsync());
        Assert.Null(auth.Current);
        Assert.True(changed);
    }

    [Fact]
    public async Task Logout_drops_the_session()
    {
        var (auth, _, _) = FakeServer.Client((_, _) => (404, ""));
        await auth.LoginAsync("a@x.es", "buena");
        var changed = false;
        auth.Changed += () => changed = true;

        auth.Logout();

        Assert.Null(auth.Current);
        Assert.True(changed);
    }

    [Theory]
    [InlineData(0, InsertResult.AuthNeeded, "Inicia sesión para subir tus viajes.")]
    [InlineData(401, InsertResult.AuthNeeded, "Error 401")]
    [InlineData(503, InsertResult.Retry, "Error 503")]
    [InlineData(408, InsertResult.Retry, "Error 408")]
    [InlineData(429, InsertResult.Retry, "Error 429")]
    [InlineData(403, InsertResult.Rejected, "Prohibido")]
    public async Task Insert_maps_the_server_answer(int code, InsertResult expected, string message)
    {
        var (auth, api, _) = FakeServer.Client((_, _) => (code, code == 403 ? """{"message":"Prohibido"}""" : "<html>"));
        if (code != 0) await auth.LoginAsync("a@x.es", "buena");

        Assert.Equal((expected, message), await api.InsertTripAsync(new Trips.TripRow()));
    }

    [Fact]
    public async Task Profile_and_history_are_the_signed_in_drivers_own()
    {
        // The routes match only the signed-in driver's id, and history only when it is ordered by
        // end date with a limit of 200; anything else gets 404.
        var (auth, api, _) = FakeServer.Client((r, _) => r.RequestUri!.PathAndQuery switch
        {
            var q when q.StartsWith("/rest/v1/profiles?id=eq.u1&") =>
                (200, """[{"id":"u1","full_name":"Ana","role":"conductor","tmp_profile":"https://truckersmp.com/user/1","avatar_url":null}]"""),
            var q when q.StartsWith("/rest/v1/viajes?conductor_id=eq.u1&") && q.Contains("order=fecha_fin.desc&limit=200") =>
                (200, """[{"id":7,"ruta_origen":"Madrid"}]"""),
            _ => (404, ""),
        });
        Assert.Null(await api.GetProfileAsync());
        Assert.Null(await api.GetHistoryAsync());
        await auth.LoginAsync("a@x.es", "buena");

        var p = await api.GetProfileAsync();
        Assert.Equal(("Ana", "conductor", "https://truckersmp.com/user/1"), (p!.FullName, p.Role, p.TmpProfile));
        Assert.Equal("Madrid", (await api.GetHistoryAsync())!.Value[0].GetProperty("ruta_origen").GetString());
        // With 5 the request misses the route that requires limit=200, and the 404 gives null.
        Assert.Null(await api.GetHistoryAsync(5));
    }

    [Fact]
    public async Task The_update_check_pads_the_version_and_offers_only_a_newer_one()
    {
        var latest = "2.1";
        // The lambda reads latest each time it answers, so changing it changes the next reply.
        var (_, api, _) = FakeServer.Client((r, _) => r.RequestUri!.AbsolutePath == "/rest/v1/tracker_version"
            ? (200, $$"""[{"version":"{{latest}}","url_descarga":"https://x/t.zip","obligatoria":true}]""") : (404, ""));

        Assert.Equal("https://x/t.zip", (await api.CheckUpdateAsync(new Version(2, 0, 0)))!.UrlDescarga);
        latest = "2";
        // 2 equals 2.0.0 once padded, so no update is offered, whereas 2.1 was newer.
        Assert.Null(await api.CheckUpdateAsync(new Version(2, 0, 0)));
    }
}
