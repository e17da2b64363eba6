/*
 * Runs the tracker as a single-instance WPF app that lives in the tray and wires its static
 * services together at startup. Settings, Auth, Api, Reader and the shared HttpClient are static
 * properties, while Queue and Recorder are built in OnStartup once the saved session has been
 * restored. Telemetry then flows from Reader's events into Recorder, each finished trip goes to
 * Queue, and any login or logout makes Queue retry.
 */
using System.Linq;
using System.Net.Http;
using PELDENIX.Tracker2.Supabase;
using PELDENIX.Tracker2.Telemetry;
using PELDENIX.Tracker2.Trips;

namespace PELDENIX.Tracker2;

public sealed class App : System.Windows.Application
{
    private System.Threading.Mutex? _single;

    [System.STAThread]
    public static void Main()
    {
        // With OnExplicitShutdown, closing the window does not end the process; only a Shutdown
        // call does, which lets the window hide to the tray.
        new App { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown }.Run();
    }

    /// <summary>Versión del tracker (versión del ensamblado), la que se anota en cada viaje.</summary>
    public static System.Version AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(2, 0, 0);

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Owns the named mutex from creation and keeps it in a field for the whole process; isNew
        // is false when another running copy already holds it.
        _single = new System.Threading.Mutex(true, "RutaSur.Tracker2", out var isNew);
        if (!isNew)
        {
            // una segunda copia despierta a la que ya está abierta (la que hay en la bandeja)
            if (!System.Environment.GetCommandLineArgs().Any(a =>
                    a.Equals("--bandeja", System.StringComparison.OrdinalIgnoreCase)))
                System.Windows.MessageBox.Show("El Tracker ya está abierto (mira en la bandeja, junto al reloj).",
                    "Tracker RutaSur");
            // This copy exits before Queue is created, so OnExit has to tolerate a null Queue.
            Shutdown();
            return;
        }

        // UI-thread exceptions are logged and marked handled so the app keeps running; AppDomain
        // exceptions can only be logged.
        DispatcherUnhandledException += (_, ex) => { Log.Error("UI", ex.Exception); ex.Handled = true; };
        System.AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        { if (ex.ExceptionObject is System.Exception cx) Log.Error("Fatal", cx); };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
        { Log.Error("Tarea", ex.Exception); ex.SetObserved(); };

        Log.Info($"Tracker v{AppVersion} iniciado");
        // The session is restored first so that Queue and Recorder are built with Auth already in
        // its restored state.
        await Auth.TryRestoreAsync();
        Queue   = new TripQueue(Api, Auth);
        Recorder = new TripRecorder(Settings, GameProcess.IsTruckersMp,
            () => Auth.UserId, AppVersion.ToString(3));

        Recorder.TripFinished += (trip, upload) => Queue.Add(trip, upload);
        Auth.Changed += () => Queue.Kick();            // login/logout → reintentar la cola

        // Both handlers are attached before Start, so no state change or snapshot is missed.
        Reader.OnStateChanged += Recorder.OnReaderState;
        Reader.OnSnapshot += Recorder.OnSnapshot;
        Reader.Start();

        var win = new MainWindow();
        win.Show();
        // Launched with --bandeja, the window still opens but starts minimized.
        if (System.Environment.GetCommandLineArgs().Any(a =>
                a.Equals("--bandeja", System.StringComparison.OrdinalIgnoreCase)))
            win.WindowState = System.Windows.WindowState.Minimized;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        Reader.Dispose();
        // Queue is null here when a second copy shut itself down in OnStartup.
        Queue?.Dispose();
        Log.Info("Tracker cerrado");
        base.OnExit(e);
    }

    /// <summary>Cliente HTTP compartido (tiempos de espera acotados).</summary>
    public static HttpClient Http { get; } = new() { Timeout = System.TimeSpan.FromSeconds(20) };

    public static Settings Settings { get; } = Settings.Load();
    public static SupabaseAuth Auth { get; } = new(Http);
    public static SupabaseApi Api { get; } = new(Http, Auth);
    /// <summary>
    /// Stays null until OnStartup assigns it.
    /// </summary>
    public static TripQueue Queue { get; private set; } = null!;
    public static TelemetryReader Reader { get; } = new();
    public static TripRecorder Recorder { get; private set; } = null!;
}
