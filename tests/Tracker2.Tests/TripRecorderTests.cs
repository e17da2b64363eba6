/*
 * Runs TripRecorder on readings from the shared Plugin p, whose clock moves one second per Tick
 * unless told otherwise. The recorder opens a trip when a job appears, adds odometer and fuel
 * deltas, and collects fines, tolls and ferries from the event ring. It keeps a draft file while
 * the job is open and raises TripFinished with the row and an upload flag.
 */
using PELDENIX.Tracker2.Telemetry;
using PELDENIX.Tracker2.Trips;

namespace PELDENIX.Tracker2.Tests;

public sealed class TripRecorderTests : TempRoot
{
    private readonly Plugin p = new();

    [Fact]
    public async Task A_freight_job_is_recorded_from_start_to_delivery_and_uploaded()
    {
        var (auth, api, fake) = FakeServer.Client((_, _) => (201, ""));
        await auth.LoginAsync("a@x.es", "buena");
        using var queue = new TripQueue(api, auth);
        var rec = p.Recorder();
        rec.TripFinished += (trip, upload) => queue.Add(trip, upload);

        p.Tick(rec, 100);
        p.Job("Madrid", "Lyon");
        p.Tick(rec);
        // The job started on this reading, and the draft is already on disk.
        Assert.True(File.Exists(Paths.Draft));
        p.S.FuelL = 499;
        // Adds 0.5 km and 1 L of fuel; 25 m/s sets the top speed of 90 km/h.
        p.Tick(rec, 100.5f, speedMs: 25);
        p.Event(EventType.Fined, 250);
        p.Event(EventType.Tollgate, 30);
        p.Event(EventType.Ferry, 100);
        p.S.FuelL = 497.5f;
        p.Tick(rec, 160);          // a jump over MaxKmPorLectura is left out
        p.S.FuelL = 800;           // refuelling adds nothing
        p.Tick(rec, 161);
        p.Event(EventType.Delivered, 5200, km: 2.5f);
        // Measured km are 0.5 + 1.0 = 1.5, with the 59.5 jump dropped, and fuel is 1 + 1.5 = 2.5
        // L. The duration runs from the job's first reading at +2 s to this one at +65 s, giving
        // 63 s. KmRecorridos takes the 2.5 km of the delivery event.
        p.Tick(rec, 161, seconds: 60);

        var (t, up) = Assert.Single(p.Finished);
        Assert.True(up);
        var r = t.Row;
        Assert.Equal(("Madrid", "Lyon", "Madera", "entregado", "TruckersMP"), (r.RutaOrigen, r.RutaDestino, r.Carga, r.Estado, r.ServidorTmp));
        Assert.Equal((2.5, 2.5, 90.0), (r.KmRecorridos, r.CombustibleUsadoL!.Value, r.VelocidadMaxKmh!.Value));
        Assert.Equal((5200L, 300, 250L, 30L, 63), (r.Ganancia!.Value, r.Xp!.Value, r.Multas!.Value, r.Peajes!.Value, r.DuracionSegundos));
        Assert.Equal((1.5, 1, 100L), (r.DatosExtra!["km_medidos_tracker"], r.DatosExtra["num_multas"], r.DatosExtra["ferry_tren"]));
        Assert.False(File.Exists(Paths.Draft));
        Assert.Null(rec.Current);
        Assert.StartsWith("¡Entregado! Madrid → Lyon", rec.LastResult);
        await FakeServer.Until(() => fake.Inserted.Count == 1);
        Assert.Contains("\"ruta_destino\":\"Lyon\"", fake.Inserted[0]);
    }

    [Theory]
    [InlineData(EventType.Cancelled, false, true, 1f, false, "Trabajo cancelado: queda solo en tu historial local.")]
    [InlineData(EventType.Cancelled, true, true, 1f, true, null)]
    [InlineData(EventType.Delivered, false, false, 1f, false, "Viaje en un jugador: solo se suben viajes de TruckersMP.")]
    [InlineData(EventType.Delivered, false, true, 0f, false, "No se registraron km.")]
    public void The_finish_rules_decide_what_is_uploaded(EventType end, bool subirCancelados, bool tmp, float km, bool upload, string? note)
    {
        var rec = p.Recorder(new Settings { SubirCancelados = subirCancelados }, tmp);
        p.Job("Madrid", "Lyon");
        p.Tick(rec, 100);
        p.Tick(rec, 100 + km);
        p.Event(end, 1000);
        p.Tick(rec);

        var (t, up) = Assert.Single(p.Finished);
        Assert.Equal((upload, note, upload ? UploadStatus.Pending : UploadStatus.NotUploaded), (up, t.Note, t.Status));
        if (end == EventType.Cancelled) Assert.Equal((-1000L, "cancelado"), (t.Row.Ganancia!.Value, t.Row.Estado));
    }

    [Fact]
    public void Events_already_in_the_ring_when_the_game_connects_are_ignored()
    {
        // This event is already in the ring before the recorder's first reading, so it counts as
        // seen and the job stays open.
        p.Event(EventType.Delivered, 5000, km: 300);
        p.Job("Madrid", "Lyon");
        var rec = p.Recorder();
        p.Tick(rec, 100);
        p.Tick(rec, 101);

        Assert.Empty(p.Finished);
        Assert.Equal(TrackerStatus.OnJob, rec.Status);
    }

    [Fact]
    public void A_job_left_for_another_or_gone_over_six_seconds_is_abandoned()
    {
        var rec = p.Recorder();
        p.Job("Madrid", "Lyon");
        p.Tick(rec, 100);
        // A different job on the next reading closes the first as abandoned and starts the new
        // one.
        p.Job("Paris", "Roma");
        p.Tick(rec, 101);
        Assert.Equal("Empezaste otro trabajo antes de entregar este.", Assert.Single(p.Finished).Trip.Note);
        Assert.Equal("Paris", rec.Current!.Origin);

        p.S.JobActive = 0;
        p.Tick(rec);
        // The first inactive reading is at T; at T+6 s the job is still open, and at T+7 s it is
        // closed without delivery.
        p.Tick(rec, seconds: 6);
        Assert.Single(p.Finished);
        p.Tick(rec);
        var (t, up) = p.Finished[1];
        Assert.Equal((false, UploadStatus.NotUploaded, "El trabajo terminó sin entrega (se cargó otra partida o se abandonó)."), (up, t.Status, t.Note));
    }

    [Fact]
    public void Closing_the_game_keeps_the_draft_and_a_new_recorder_resumes_it()
    {
        var rec = p.Recorder();
        p.Job("Madrid", "Lyon");
        p.Tick(rec, 100);
        p.Tick(rec, 102);
        p.S.SdkActive = 0;
        // Losing the SDK leaves the trip open, with its 2 km kept in the draft.
        p.Tick(rec);
        Assert.Equal(TrackerStatus.NoGame, rec.Status);

        var again = p.Recorder();
        Assert.Equal(2, again.Current!.Km);
        p.S.SdkActive = 1;
        p.Tick(again, 500);        // the odometer moved while the tracker was closed: not counted
        p.Tick(again, 501);
        p.Event(EventType.Delivered, 5000);
        p.Tick(again);

        // 2 km from before the close plus 1 km after it; the delivery event has no km, so the
        // measured 3 is used.
        Assert.Equal(3, Assert.Single(p.Finished).Trip.Row.KmRecorridos);
    }

    [Fact]
    public void A_bus_route_takes_its_stops_from_the_job_where_it_stood_and_at_the_end()
    {
        const string route = "bus.stages.count=2\nsource_stop.name[0]=Madrid\nsource_stop.name[1]=Getafe\n"
            + "source_stop.entering_passengers.planned[0]=12\nsource_stop.entering_passengers.planned[1]=5\n"
            + "destination_stop.name[1]=Toledo\ndestination_stop.leaving_passengers.planned[1]=17\n";
        var rec = p.Recorder();
        p.Job("Madrid", "Toledo", JobKind.Bus, route);
        p.Tick(rec, 100);
        // The actual departure time of stop 0 adds the departure stop at Madrid.
        p.Job("Madrid", "Toledo", JobKind.Bus, route + "source_stop.departure_time.actual[0]=600\n");
        p.Tick(rec, 101, x: 1000);
        foreach (var x in new[] { 2000.0, 2100, 2600 })   // 20 s standing; the second is too near the first
        {
            p.Tick(rec, speedMs: 0, x: x);
            p.Tick(rec, speedMs: 0, seconds: 20, x: x);
            p.Tick(rec, x: x);
        }
        // Three stops so far: the departure plus the stands at 2000 and 2600; 2100 is only 100
        // from 2000.
        Assert.Equal(new[] { 2000.0, 2600 }, rec.Current!.Paradas.Where(s => s.Fuente == "detenido").Select(s => s.X));
        Assert.Equal(3, rec.Current.Paradas.Count);
        p.Event(EventType.Delivered, 900, km: 30);
        p.Tick(rec, 102, x: 3000);

        var extra = Assert.Single(p.Finished).Trip.Row.DatosExtra!;
        var stops = Assert.IsType<List<Parada>>(extra["paradas"]);
        // The uploaded list keeps only the departure and the arrival at Toledo, not the standing
        // stops.
        Assert.Equal(new (string?, string?)[] { ("salida", "Madrid"), ("llegada", "Toledo") }, stops.Select(s => (s.Evento, s.Ciudad)));
        Assert.Equal((2, 17, "bus"), (extra["etapas"], extra["pasajeros_previstos"], extra["tipo_trabajo"]));
        // A bus job has no cargo text, so its load is recorded as Pasajeros.
        Assert.Equal("Pasajeros", p.Finished[0].Trip.Row.Carga);
    }
}
