/*
 * Exercises TripQueue, which stores added trips in the pending folder and the local history file
 * and uploads pending ones in the background. Tests therefore await the Uploaded event or poll
 * with FakeServer.Until, and fake.Inserted holds the body of every accepted insert.
 */
using PELDENIX.Tracker2.Trips;

namespace PELDENIX.Tracker2.Tests;

public sealed class TripQueueTests : TempRoot
{
    private static LocalTrip Trip(string? owner = null) =>
        new() { Owner = owner, Row = new TripRow { RutaOrigen = "Madrid", RutaDestino = "Lyon", KmRecorridos = 1200 } };

    [Fact]
    public async Task A_queued_trip_is_uploaded_and_leaves_the_pending_folder()
    {
        var (auth, api, fake) = FakeServer.Client((_, _) => (201, ""));
        await auth.LoginAsync("a@x.es", "buena");
        using var queue = new TripQueue(api, auth);
        // Turns the Uploaded event into a task that the test can await with a five-second limit.
        var uploaded = new TaskCompletionSource<LocalTrip>();
        queue.Uploaded += t => uploaded.TrySetResult(t);

        queue.Add(Trip("u1"), upload: true);

        var done = await uploaded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(UploadStatus.Uploaded, done.Status);
        Assert.Contains("\"conductor_id\":\"u1\"", Assert.Single(fake.Inserted));
        Assert.Equal(0, queue.PendingCount);
        Assert.Empty(Directory.GetFiles(Paths.Pending));
        Assert.Equal(UploadStatus.Uploaded, Json.Load<List<LocalTrip>>(Paths.LocalHistory)![0].Status);
    }

    [Fact]
    public async Task Without_a_session_it_waits_across_a_restart_until_sign_in_and_kick()
    {
        var (auth, api, fake) = FakeServer.Client((_, _) => (201, ""));
        // No one is signed in, so the upload trip gets the sign-in note and stays pending, while
        // the second trip goes straight to history as NotUploaded. Index 1 is the first trip
        // added, so history lists newer trips first.
        var first = new TripQueue(api, auth);
        first.Add(Trip(), upload: true);
        first.Add(new LocalTrip { Row = new TripRow(), Status = UploadStatus.NotUploaded }, upload: false);
        await FakeServer.Until(() => first.LocalHistory[1].Note == "Inicia sesión para subir tus viajes.");
        // Disposed before the second queue reloads the same pending folder and history file.
        first.Dispose();

        using var queue = new TripQueue(api, auth);
        Assert.Equal(1, queue.PendingCount);
        Assert.Equal(2, queue.LocalHistory.Count);
        // Changed fires on sign-in, and Kick makes the queue try its pending trips at that point.
        auth.Changed += queue.Kick;
        await auth.LoginAsync("a@x.es", "buena");

        await FakeServer.Until(() => queue.PendingCount == 0);
        Assert.Single(fake.Inserted);
        Assert.Equal(UploadStatus.Uploaded, queue.LocalHistory[1].Status);
    }

    [Fact]
    public async Task A_refused_trip_is_marked_failed_with_the_server_message()
    {
        // A 400 with a JSON message is final: the trip is marked Failed with that message and
        // leaves the pending folder instead of waiting for a retry.
        var (auth, api, _) = FakeServer.Client((_, _) => (400, """{"message":"km_recorridos fuera de rango"}"""));
        await auth.LoginAsync("a@x.es", "buena");
        using var queue = new TripQueue(api, auth);

        queue.Add(Trip(), upload: true);

        await FakeServer.Until(() => queue.PendingCount == 0);
        var t = queue.LocalHistory[0];
        Assert.Equal((UploadStatus.Failed, "km_recorridos fuera de rango"), (t.Status, t.Note));
        Assert.Empty(Directory.GetFiles(Paths.Pending));
    }

    [Fact]
    public async Task A_trip_of_another_account_waits_for_its_owner()
    {
        var (auth, api, fake) = FakeServer.Client((_, _) => (201, ""));
        await auth.LoginAsync("a@x.es", "buena");
        using var queue = new TripQueue(api, auth);

        // A trip owned by another account stays pending while the signed-in user's own trip is
        // sent.
        queue.Add(Trip("otro"), upload: true);
        queue.Add(Trip("u1"), upload: true);

        await FakeServer.Until(() => queue.PendingCount == 1);
        Assert.Equal("otro", queue.LocalHistory.Single(t => t.Status == UploadStatus.Pending).Owner);
        Assert.Single(fake.Inserted);
    }
}
