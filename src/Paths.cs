namespace PELDENIX.Tracker2;

/// <summary>Rutas del tracker en %AppData%\RutaSur\Tracker2.</summary>
public static class Paths
{
    /// <summary>
    /// Every path below is rebuilt from Root on each read, so changing Root redirects them all.
    /// </summary>
    public static string Root { get; set; } =
        System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "RutaSur", "Tracker2");

    /// <summary>
    /// The folder is created on every read of this path, not just once.
    /// </summary>
    public static string Pending =>
        Ensure(System.IO.Path.Combine(Root, "pendientes"));            // viajes esperando subida

    public static string Draft =>
        System.IO.Path.Combine(Ensure(Root), "viaje_en_curso.json");   // por si el PC se apaga a mitad

    public static string LocalHistory =>
        System.IO.Path.Combine(Ensure(Root), "historial_local.json");  // espejo local de todo lo grabado

    public static string Settings =>
        System.IO.Path.Combine(Ensure(Root), "ajustes.json");

    public static string LogFile =>
        System.IO.Path.Combine(Ensure(Root), "tracker.log");

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists.
    /// </summary>
    private static string Ensure(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }
}
