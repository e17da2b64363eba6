using PELDENIX.Tracker2.Supabase;

namespace PELDENIX.Tracker2.Trips;

/// <summary>
/// Cola de subida: cada viaje terminado va al historial local y, si se sube,
/// a la carpeta de pendientes (un fichero por viaje) hasta que el servidor lo
/// acepta. Un bucle en segundo plano los sube; nada se pierde al reiniciar.
/// </summary>
public sealed class TripQueue : IDisposable
{
    private static readonly TimeSpan RetryMin = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(10);

    private readonly SupabaseApi _api;
    private readonly SupabaseAuth _auth;
    /// <summary>
    /// Guards the history and the pending list: the UI thread, the telemetry thread and the loop
    /// all touch them.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<LocalTrip> _history;   // el más reciente primero
    private readonly List<LocalTrip> _pending = new();
    /// <summary>
    /// Released by Add and Kick; holds at most one wake-up, so many calls wake the loop once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    /// <summary>Raised on the loop's thread after the server accepted a trip.</summary>
    public event Action<LocalTrip>? Uploaded;

    public TripQueue(SupabaseApi api, SupabaseAuth auth)
    {
        _api = api;
        _auth = auth;
        _history = Json.Load<List<LocalTrip>>(Paths.LocalHistory) ?? new();
        // A waiting trip shares its object with the history, so a status change shows in both.
        foreach (var f in Directory.GetFiles(Paths.Pending, "*.json"))
            if (Json.Load<LocalTrip>(f) is { } t)
                _pending.Add(_history.FirstOrDefault(h => h.Id == t.Id) ?? t);
        _loop = Task.Run(LoopAsync);
    }

    public int PendingCount { get { lock (_lock) return _pending.Count; } }

    /// <summary>Copia del historial local, el más reciente primero.</summary>
    public List<LocalTrip> LocalHistory { get { lock (_lock) return _history.ToList(); } }

    /// <summary>
    /// Runs on the telemetry thread inside the recorder's lock, so it only writes to disk and
    /// never waits on the network.
    /// </summary>
    public void Add(LocalTrip trip, bool upload)
    {
        lock (_lock)
        {
            _history.Insert(0, trip);
            if (upload)
            {
                _pending.Add(trip);
                try { Json.Save(PendingFile(trip), trip); }
                catch (Exception ex) { Log.Error("Guardando viaje pendiente", ex); }
            }
            SaveHistory();
        }
        if (upload) Kick();
    }

    /// <summary>Despierta el bucle de subida ya mismo.</summary>
    public void Kick()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }   // ya estaba despierto
    }

    private async Task LoopAsync()
    {
        var delay = RetryMin;
        while (!_cts.IsCancellationRequested)
        {
            var retry = false;
            List<LocalTrip> batch;
            // A trip recorded under one account waits for that account's session.
            lock (_lock) batch = _pending.Where(t => t.Owner == null || t.Owner == _auth.UserId).ToList();
            foreach (var t in batch)
            {
                if (_cts.IsCancellationRequested) return;
                var (result, error) = await _api.InsertTripAsync(t.Row);
                lock (_lock)
                {
                    switch (result)
                    {
                        case InsertResult.Ok:
                            t.Status = UploadStatus.Uploaded;
                            t.Note = null;
                            break;
                        case InsertResult.Rejected:
                            t.Status = UploadStatus.Failed;
                            t.Note = error;
                            break;
                        default:   // Retry y AuthNeeded: sigue esperando
                            t.Note = error;
                            retry |= result == InsertResult.Retry;
                            continue;
                    }
                    _pending.Remove(t);
                    try { File.Delete(PendingFile(t)); } catch { }
                    SaveHistory();
                }
                if (result == InsertResult.Ok)
                {
                    Log.Info($"Viaje subido: {t.Row.RutaOrigen} → {t.Row.RutaDestino}");
                    Uploaded?.Invoke(t);
                }
                else Log.Info($"Viaje rechazado: {error}");
            }

            // A failed attempt comes back after a growing wait; otherwise only Add or Kick wake it.
            var wait = retry ? delay : Timeout.InfiniteTimeSpan;
            delay = retry ? TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, RetryMax.Ticks)) : RetryMin;
            try { await _wake.WaitAsync(wait, _cts.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private static string PendingFile(LocalTrip t) => Path.Combine(Paths.Pending, t.Id + ".json");

    private void SaveHistory()
    {
        try { Json.Save(Paths.LocalHistory, _history); }
        catch (Exception ex) { Log.Error("Guardando historial local", ex); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _loop.Wait(1000); } catch { }
    }
}
