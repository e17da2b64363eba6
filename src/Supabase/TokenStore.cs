/*
 * Keeps one refresh token in a per-user file under the application-data folder, encrypted with
 * DPAPI to the current Windows user; Save overwrites it and Clear deletes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PELDENIX.Tracker2.Supabase;

// The refresh token in %APPDATA%, encrypted to this Windows user (DPAPI).
public static class TokenStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxdeTor", "Tracker", "session.dat");

    public static void Save(string token)
    {
        // Non-Windows runs store nothing, so a session cannot be restored there.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { Log.Error("Guardando sesión", ex); }
    }

    public static string? Load()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Any read or decrypt failure yields null, the same as having no file.
        try { return File.Exists(FilePath) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)) : null; }
        catch { return null; }
    }

    public static void Clear() { try { File.Delete(FilePath); } catch { } }
}
