/*
 * Checks that Settings survive a save and load, that a corrupt file falls back to the defaults,
 * and that the log rotates.
 */
namespace PELDENIX.Tracker2.Tests;

public sealed class SettingsTests : TempRoot
{
    [Fact]
    public void Settings_come_back_as_saved_and_a_broken_file_gives_the_defaults()
    {
        Assert.True(Settings.Load().MinimizarABandeja);
        new Settings { MinimizarABandeja = false, SubirCancelados = true }.Save();
        var back = Settings.Load();
        Assert.Equal((false, true, true), (back.MinimizarABandeja, back.SubirCancelados, back.SoloTruckersMp));

        // A truncated JSON document, which Load must treat as if there were no file.
        File.WriteAllText(Paths.Settings, "{\"minimizarABandeja\": fal");
        Assert.True(Settings.Load().MinimizarABandeja);
    }

    [Fact]
    public void The_log_is_rotated_past_two_megabytes()
    {
        // One character over two million, so the next write moves the whole file to .old and
        // starts a fresh log with only that line.
        File.WriteAllText(Paths.LogFile, new string('x', 2_000_001));
        Log.Info("Tracker iniciado");

        Assert.Equal(2_000_001, new FileInfo(Paths.LogFile + ".old").Length);
        Assert.EndsWith("[INFO] Tracker iniciado" + Environment.NewLine, File.ReadAllText(Paths.LogFile));
    }
}
