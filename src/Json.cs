/*
 * Reads and writes JSON files with one shared set of options: camelCase names, compact output and
 * null properties left out. Load turns a missing or unreadable file into null, and Save replaces
 * the target file in a single step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELDENIX.Tracker2;

/// <summary>Carga/guarda JSON (UTF-8, camelCase, escritura atómica).</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static T? Load<T>(string path) where T : class
    {
        try
        {
            // A parse or IO error is logged by file name only and returns null, so a caller such
            // as Settings.Load falls back to defaults.
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path), Options)
                : null;
        }
        catch (System.Exception ex)
        {
            Log.Error($"Leyendo {System.IO.Path.GetFileName(path)}", ex);
            return null;
        }
    }

    public static void Save<T>(string path, T value)
    {
        // The text is written to a sibling .tmp file and then moved over the target, so readers
        // never see a half-written file; unlike Load, errors propagate.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        System.IO.File.Move(tmp, path, overwrite: true);           // escritura atómica
    }
}
