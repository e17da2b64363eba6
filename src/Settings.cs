namespace PELDENIX.Tracker2;

/// <summary>Ajustes del tracker.</summary>
public sealed class Settings
{
    /// <summary>Subir (y mostrar) también los viajes cancelados por defecto.</summary>
    public bool SubirCancelados { get; set; } = false;

    public bool SoloTruckersMp { get; set; } = true;

    /// <summary>Minimizar a la bandeja al cerrar la ventana con la X.</summary>
    public bool MinimizarABandeja { get; set; } = true;

    /// <summary>
    /// A missing or unreadable file gives all defaults; Json.Load has already logged the read
    /// error.
    /// </summary>
    public static Settings Load() => Json.Load<Settings>(Paths.Settings) ?? new Settings();
    public void Save() => Json.Save(Paths.Settings, this);
}
