/*
 * Hosts a WebView2 page served from the wwwroot folder beside the executable and bridges it to the
 * application services reached through App. The page posts JSON commands that OnMessageAsync
 * dispatches to authentication, the upload queue, settings or the shell, and results go back
 * through Send as {type, data} messages. Nothing is sent until the page reports "ready", which
 * also starts a 500 ms timer that re-pushes the full state and refreshes the tray tooltip. With
 * minimize-to-tray enabled, minimizing or closing only hides the window, and only Quit really ends
 * the application.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using PELDENIX.Tracker2.Telemetry;
using PELDENIX.Tracker2.Trips;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MediaColor = System.Windows.Media.Color;

namespace PELDENIX.Tracker2;

/// <summary>
/// Ventana principal: WebView2 con la interfaz (index.html), icono propio y
/// bandeja del sistema.
/// La logica vive en C#; la interfaz solo pinta y pregunta.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Shared by every outgoing message, so the page receives camelCase property names and enums as
    /// their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly WebView2 Web;
    private readonly System.Windows.Controls.TextBlock Loading;
    /// <summary>
    /// Runs PushState twice a second once the page is ready, so the live telemetry and trip data
    /// stay current without the page asking.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private WinForms.NotifyIcon? _tray;
    /// <summary>
    /// _ready gates Send until the page has loaded. _reallyClose lets Quit get past the Closing
    /// handler that would otherwise hide the window.
    /// </summary>
    private bool _ready, _reallyClose;
    /// <summary>
    /// Fetched once per session in AfterAuthAsync and cleared whenever authentication changes, so a
    /// new login fetches it again.
    /// </summary>
    private Supabase.Profile? _profile;
    private Supabase.VersionInfo? _update;
    /// <summary>
    /// Last tooltip text applied, so the tray is only touched when the text changes.
    /// </summary>
    private string? _lastTray;

    public MainWindow()
    {
        Title = "Tracker Transportes Vega";
        Width = 1240; Height = 800;
        MinWidth = 980; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(11, 11, 15));

        var ico = System.IO.Path.Combine(System.AppContext.BaseDirectory, "jjlogo.ico");
        if (System.IO.File.Exists(ico))
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico));

        Loading = new System.Windows.Controls.TextBlock
        {
            Text = "Cargando…", FontSize = 14, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520, TextAlignment = TextAlignment.Center,
            Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(119, 119, 127)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        Web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 11, 15) };

        var grid = new System.Windows.Controls.Grid();
        grid.Children.Add(Loading);
        // Added after Loading, so the browser draws on top of the placeholder text until "ready"
        // collapses it.
        grid.Children.Add(Web);
        Content = grid;

        SourceInitialized += (_, _) => DarkTitleBar();
        Loaded += async (_, _) => await InitWebAsync();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && App.Settings.MinimizarABandeja)
                Hide();
        };
        // Hides instead of closing while minimize-to-tray is on. Quit sets _reallyClose first, so
        // its own Close is not cancelled here.
        Closing += (_, e) =>
        {
            if (!_reallyClose && App.Settings.MinimizarABandeja)
            {
                e.Cancel = true;
                Hide();
                _tray?.ShowBalloonTip(2500, "Sigue registrando",
                    "El Tracker sigue funcionando en la bandeja.", WinForms.ToolTipIcon.Info);
            }
        };

        SetupTray();

        _tick.Tick += (_, _) => PushState();

        // Both handlers go through Dispatcher.BeginInvoke so that Send and the WebView are always
        // used on the window's thread, whatever thread raises the event.
        App.Queue.Uploaded += t => Dispatcher.BeginInvoke(() =>
        {
            Send("toast", new { kind = "ok", text = $"Viaje subido: {t.Row.RutaOrigen} → {t.Row.RutaDestino} · {t.Row.KmRecorridos:0} km" });
            _ = SendHistoryAsync();
        });
        App.Auth.Changed += () => Dispatcher.BeginInvoke(async () =>
        {
            _profile = null;
            await AfterAuthAsync();
        });
    }

    // ---------------------------------------------------------------- WebView2

    private async Task InitWebAsync()
    {
        try
        {
            // El perfil del navegador vive en LocalApplicationData: la carpeta de
            // instalacion puede estar en un sitio de solo lectura.
            var ud = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxdeTor", "Tracker2", "WebView2");
            // If this or the next call fails, the method returns before any handler is attached or
            // any page is loaded. "ready" then never arrives, and the placeholder text stays
            // visible with the runtime message.
            var env = await CoreWebView2Environment.CreateAsync(null, ud);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            Log.Error("WebView2", ex);
            Loading.Text = "Falta Microsoft Edge WebView2 Runtime. Descárgalo gratis desde "
                         + "go.microsoft.com/fwlink/p/?LinkId=2124703 y vuelve a abrir el Tracker.";
            return;
        }

        var wv = Web.CoreWebView2;
        // La interfaz va empaquetada junto al exe (wwwroot). Se sirve por un
        // dominio virtual para que sea un origen https normal.
        wv.SetVirtualHostNameToFolderMapping("tracker.local",
            System.IO.Path.Combine(System.AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.DenyCors);

        // DevTools are available only when a debugger is attached.
        wv.Settings.AreDevToolsEnabled = Debugger.IsAttached;
        wv.Settings.AreDefaultContextMenusEnabled = false;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsZoomControlEnabled = false;

        // Los enlaces externos se abren en el navegador, no dentro del Tracker.
        wv.NewWindowRequested += (_, e) => { e.Handled = true; OpenUrl(e.Uri); };
        // Any navigation outside the virtual host is cancelled and handed to OpenUrl, so the
        // window only ever shows the packaged interface.
        wv.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://tracker.local/"))
            {
                e.Cancel = true;
                OpenUrl(e.Uri);
            }
        };
        wv.WebMessageReceived += async (_, e) => await OnMessageAsync(e.WebMessageAsJson);

        wv.Navigate("https://tracker.local/index.html");
    }

    private async Task OnMessageAsync(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            // Returns "" when the key is missing or its value is null, so the commands below never
            // get null. A value that is not a string throws and ends up in the catch below.
            string S(string k) => m.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";

            // Unknown commands are ignored.
            switch (S("cmd"))
            {
                case "ready":
                    _ready = true;
                    Loading.Visibility = Visibility.Collapsed;
                    _tick.Start();
                    // Runs on every "ready", so a page reload gets the session, profile and
                    // history again.
                    await AfterAuthAsync();
                    _ = CheckUpdateAsync();
                    break;

                case "login":
                    {
                        var (ok, error) = await App.Auth.LoginAsync(S("email").Trim(), S("password"));
                        Send("authResult", new { ok, error });
                        break;
                    }
                case "register":
                    {
                        var (ok, needsConfirm, error) = await App.Auth.RegisterAsync(S("email").Trim(), S("password"), S("name").Trim());
                        Send("authResult", new { ok, needsConfirm, error });
                        break;
                    }
                case "logout":
                    App.Auth.Logout();
                    break;

                case "history":
                    await SendHistoryAsync();
                    break;

                case "retry":
                    App.Queue.Kick();
                    break;

                case "open":
                    OpenUrl(S("url"));
                    break;
                case "openWeb":
                    OpenUrl("https://transportesvega.example/" + S("path").TrimStart('/'));
                    break;
                case "openLogs":
                    // Opening a folder passes OpenUrl's Directory.Exists check and shows it in the
                    // shell.
                    OpenUrl(Paths.Root);
                    break;

                case "settings":
                    // A non-boolean value throws here and is logged, and then Save is skipped.
                    if (m.TryGetProperty("minimizarABandeja", out var v))
                        App.Settings.MinimizarABandeja = v.GetBoolean();
                    App.Settings.Save();
                    break;
            }
        }
        catch (Exception ex) { Log.Error("Mensaje de la interfaz", ex); }
    }

    /// <summary>
    /// Messages sent before "ready" are dropped, not queued. The state message catches up on the
    /// next tick.
    /// </summary>
    private void Send(string type, object payload)
    {
        if (!_ready) return;
        try
        {
            Web.CoreWebView2.PostWebMessageAsJson(
                JsonSerializer.Serialize(new { type, data = payload }, JsonOpts));
        }
        catch (Exception ex) { Log.Error("Enviando a la interfaz", ex); }
    }

    // ------------------------------------------------------------ estado/datos

    private async Task AfterAuthAsync()
    {
        // Always pushes state, even without a session, so the page sees auth as null after a
        // logout. History is only requested when someone is signed in.
        if (App.Auth.Current != null && _profile == null)
            _profile = await App.Api.GetProfileAsync();
        PushState();
        if (App.Auth.Current != null)
            await SendHistoryAsync();
    }

    private async Task SendHistoryAsync()
        => Send("history", new { rows = await App.Api.GetHistoryAsync(200), local = App.Queue.LocalHistory.Take(30) });

    private async Task CheckUpdateAsync()
    {
        _update = await App.Api.CheckUpdateAsync(App.AppVersion);
        // A null result means nothing is sent, and the page hears nothing about updates.
        if (_update != null) Send("update", _update);
    }

    /// <summary>Foto completa del estado para la interfaz: sesion, estado del
    /// registro, cola, ajustes, telemetria en vivo y trabajo en curso.</summary>
    private void PushState()
    {
        var r = App.Recorder;
        var t = App.Reader.Last;
        var d = r.Current;

        // live is null unless the telemetry reports an active SDK, and trip is null while no job
        // is being recorded.
        Send("state", new
        {
            version = App.AppVersion.ToString(3),
            auth = App.Auth.Current is null ? null : new
            {
                email = App.Auth.Email,
                name = _profile?.FullName,
                avatar = _profile?.AvatarUrl,
                role = _profile?.Role,
                tmp = _profile?.TmpProfile,
            },
            status = r.Status.ToString(),
            statusText = r.StatusText,
            lastResult = r.LastResult,
            pending = App.Queue.PendingCount,
            settings = App.Settings,
            live = t is { SdkActive: true } ? new
            {
                game = t.Game == GameId.Ats ? "ats" : "ets2",
                paused = t.Paused,
                speed = t.SpeedKmh, limit = t.SpeedLimitKmh,
                fuel = t.FuelL, fuelCap = t.FuelCapacityL, fuelAvg = t.FuelAvgL100,
                damage = t.CargoDamage,
                navKm = t.NavDistanceKm, navMin = t.NavTimeMin,
                // El peor de los tres desgastes (motor, cabina, chasis)
                wear = Math.Max(t.WearEngine, Math.Max(t.WearCabin, t.WearChassis)),
                gameTime = t.GameTimeMin,
                truck = (t.TruckBrand + " " + t.TruckName).Trim(),
                plate = t.Plate,
                // posición actual sobre el mapa
                x = t.X, z = t.Z, heading = t.Heading,
            } : null,
            // el trabajo en curso
            trip = d is null ? null : new
            {
                game = d.Game == GameId.Ats ? "ats" : "ets2",
                origin = d.Origin, originCompany = d.OriginCompany,
                destination = d.Destination, destinationCompany = d.DestinationCompany,
                cargo = d.Cargo, massKg = d.CargoMassKg, income = d.Income,
                plannedKm = d.PlannedKm, km = d.Km, fuelUsed = d.FuelUsedL,
                maxSpeed = d.MaxSpeedKmh, fines = d.Fines, tolls = d.Tolls,
                tmp = d.IsTruckersMp, started = d.StartedUtc, special = d.Special,
                kind = TripRecorder.TipoTrabajo(d.Kind),
                stopsPlanned = d.IsBus ? TripRecorder.EtapasBus(d.JobAttrs) + 1 : 0,
                stops = TripRecorder.ParadasVisibles(d)
                    .Select(p => new { x = p.X, z = p.Z, city = p.Ciudad, source = p.Fuente, km = p.Km }).ToList(),
                waypoints = d.Waypoints.Count > 600
                    ? d.Waypoints.Where((_, i) => i % (d.Waypoints.Count / 600 + 1) == 0).ToList()
                    : d.Waypoints,
            },
        });
        // Only buses count planned stops, as the EtapasBus result plus one. For long trips the
        // waypoints are thinned to about 600 by keeping every step-th point, with step = Count /
        // 600 + 1. With 1500 points the step is 3 and 500 are sent. With 601 the step is 2 and 301
        // are sent.
        UpdateTray(r);
    }

    // ------------------------------------------------------------- bandeja

    private void SetupTray()
    {
        var ico = System.IO.Path.Combine(System.AppContext.BaseDirectory, "jjlogo.ico");
        // Falls back to the generic application icon when jjlogo.ico is missing.
        _tray = new WinForms.NotifyIcon
        {
            Icon = System.IO.File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Application,
            Visible = true,
            Text = "Tracker Transportes Vega",
            ContextMenuStrip = new WinForms.ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add("Abrir", null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add("Salir", null, (_, _) => Quit());
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    private void UpdateTray(TripRecorder r)
    {
        if (_tray == null) return;
        var t = "TV · " + r.StatusText;
        // Keeps the tooltip to at most 63 characters, counting the "TV · " prefix.
        if (t.Length > 63) t = t[..63];
        if (t != _lastTray) { _tray.Text = t; _lastTray = t; }
    }

    private void ShowWindow()
    {
        Show();
        // Restores from the minimized state, since hiding on minimize leaves WindowState as
        // Minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        // The flag has to be set before Close so the Closing handler does not cancel it. Disposing
        // the tray icon removes it from the notification area.
        _reallyClose = true;
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private static void OpenUrl(string? url)
    {
        // Solo web o carpetas locales; nunca ejecutar nada que mande la interfaz.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only http(s) addresses and existing directories get through. Anything else from the page
        // is silently ignored, and launch failures are only logged.
        if (!Directory.Exists(url) && !url.StartsWith("https://") && !url.StartsWith("http://")) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Abriendo enlace", ex); }
    }

    /// <summary>Barra de titulo oscura (Windows 10/11).</summary>
    private void DarkTitleBar()
    {
        try
        {
            int on = 1;
            // Passes the value 1 by reference, with 4 as the byte size of that int. Any failure is
            // swallowed, and the title bar just keeps its default look.
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref on, 4);
        }
        catch { }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}
