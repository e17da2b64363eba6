/*
 * Test doubles for the tracker's HTTP clients. FakeServer plugs into an HttpClient as its handler:
 * it answers each request from a function the test supplies, records the trip inserts it accepts,
 * and throws as a lost network would while Offline is set. Client builds a SupabaseAuth and a
 * SupabaseApi that share one HttpClient, and it answers sign-in itself. Until polls for the
 * results of background work. Tests run one at a time because each one rewrites the static
 * Paths.Root.
 */
using System.Net;
using PELDENIX.Tracker2.Supabase;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDENIX.Tracker2.Tests;

/// <summary>
/// Answers each request as the server would, from the test's own function of the request and its
/// body; every test starts with Paths.Root in a new temporary folder.
/// </summary>
public sealed class FakeServer(Func<HttpRequestMessage, string, (int code, string body)> answer) : HttpMessageHandler
{
    public List<string> Inserted { get; } = new();
    public bool Offline { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        if (Offline) throw new HttpRequestException("sin red");
        var body = r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct);
        var (code, text) = answer(r, body);
        // Only POSTs to viajes that the answer accepted, with a code below 300, are recorded, and
        // the request body is what gets stored.
        if (r.Method == HttpMethod.Post && r.RequestUri!.AbsolutePath == "/rest/v1/viajes" && code < 300) Inserted.Add(body);
        return new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(text) };
    }

    public static string Session(string user, int expiresIn = 3600) =>
        $$$"""{"access_token":"at-{{{Guid.NewGuid():N}}}","refresh_token":"rt-{{{Guid.NewGuid():N}}}","expires_in":{{{expiresIn}}},"user":{"id":"{{{user}}}","email":"{{{user}}}@x.es"}}""";

    /// <summary>Sign-in accepts any password but "mala"; the test answers everything else.</summary>
    public static (SupabaseAuth, SupabaseApi, FakeServer) Client(Func<HttpRequestMessage, string, (int, string)> rest)
    {
        var fake = new FakeServer((r, b) => r.RequestUri!.AbsolutePath == "/auth/v1/token"
            ? b.Contains("\"mala\"") ? (400, """{"error_description":"Invalid login credentials"}""") : (200, Session("u1"))
            : rest(r, b));
        var http = new HttpClient(fake);
        var auth = new SupabaseAuth(http);
        return (auth, new SupabaseApi(http, auth), fake);
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times, 50 ms apart, so it waits about 5 seconds before the assert fails
        // the test.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}

public abstract class TempRoot
{
    protected TempRoot() => Paths.Root = Directory.CreateTempSubdirectory("tracker2-").FullName;
}
