using System.Diagnostics;

namespace PELDENIX.Tracker2.Telemetry;

/// <summary>Detección del proceso del juego.</summary>
public static class GameProcess
{
    private static readonly string[] TmpModules = { "core_ets2mp.dll", "core_atsmp.dll" };

    /// <summary>
    /// True if either game process exists, regardless of whether the plugin is loaded.
    /// </summary>
    public static bool IsRunning() => Juego() != null;

    /// <summary>Nombre del juego en marcha ("ets2"/"ats") o null.</summary>
    public static string? Juego()
    {
        if (Process.GetProcessesByName("eurotrucks2").Length > 0) return "ets2";
        if (Process.GetProcessesByName("amtrucks").Length > 0) return "ats";
        return null;
    }

    /// <summary>True si el juego en marcha tiene cargado el módulo de TruckersMP.
    /// Si los módulos no se pueden inspeccionar, cuenta como TMP.</summary>
    public static bool IsTruckersMp()
    {
        try
        {
            // The first game name with a process decides the result, so ETS2 wins when both run;
            // only its first process is inspected.
            foreach (var name in new[] { "eurotrucks2", "amtrucks" })
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length == 0) continue;
                var proc = procs[0];
                try
                {
                    foreach (ProcessModule m in proc.Modules)
                        if (TmpModules.Any(t => string.Equals(m.ModuleName, t, StringComparison.OrdinalIgnoreCase)))
                            return true;
                    return false;
                }
                catch { return true; }              // módulos inaccesibles → cuenta como TMP
                finally { foreach (var p in procs) p.Dispose(); }
            }
        }
        catch { return true; }
        // No game process running gives false.
        return false;
    }
}
