/*
 * Appends timestamped lines to the tracker log under one lock. When the file passes 2,000,000
 * bytes it is renamed to .old, replacing the previous .old, so at most two files exist. Any
 * logging failure is ignored.
 */
namespace PELDENIX.Tracker2;

/// <summary>Log sencillo a fichero; rota al pasar de ~2 MB.</summary>
public static class Log
{
    private static readonly object Lock = new();

    public static void Info(string msg) => Write("INFO", msg);
    /// <summary>
    /// Records only the exception's type name and message, without a stack trace.
    /// </summary>
    public static void Error(string where, System.Exception ex) => Write("ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string msg)
    {
        try
        {
            lock (Lock)
            {
                var path = Paths.LogFile;
                // The size check runs before each append, so the file can end up slightly over the
                // limit before it rotates.
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 2_000_000)
                    System.IO.File.Move(path, path + ".old", overwrite: true);
                System.IO.File.AppendAllText(path,
                    $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}{System.Environment.NewLine}");
            }
        }
        catch { }
    }
}
