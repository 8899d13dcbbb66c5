/*
 * Tests LauncherService's command line and the round trip of LauncherSettingsStore. The command
 * line is read from the log, because starting the missing game throws Win32Exception.
 */
namespace DorsaTec.Tests;

using System.ComponentModel;

public sealed class LauncherTests
{
    [Fact]
    public void LaunchArma_LogsCommandLineWithWorkshopOrLocalRhsFolders()
    {
        // Arma sits in library/steamapps/common/Arma 3, so the Workshop folder resolves to
        // library/steamapps/workshop/content/107410.
        var library = Path.Combine(Path.GetTempPath(), "SteamLibrary");
        var armaPath = Path.Combine(library, "steamapps", "common", "Arma 3");
        var mods = Path.Combine(Path.GetTempPath(), "mods");
        var logger = new ListLogger<LauncherService>();
        var launcher = new LauncherService(new ArmaInstallationService(), logger);

        string Launch(bool useWorkshopRhs)
        {
            logger.Messages.Clear();
            Assert.Throws<Win32Exception>(() => launcher.LaunchArma(armaPath, mods, useWorkshopRhs, false, " -skipIntro "));
            // The command line is logged before the start fails, so the log message carries it.
            return Assert.Single(logger.Messages, m => m.StartsWith("Строка запуска"));
        }

        var rhsWorkshop = $"\"{Path.Combine(library, "steamapps", "workshop", "content", "107410", "843593391")}\"";
        var rhsLocal = $"\"{Path.Combine(mods, "@RHSGREF")}\"";
        var withWorkshop = Launch(useWorkshopRhs: true);
        Assert.Contains("-noLauncher -nosplash -world=empty -mod=", withWorkshop);
        Assert.Contains(rhsWorkshop, withWorkshop);
        Assert.DoesNotContain(rhsLocal, withWorkshop);
        Assert.Contains($"\"{Path.Combine(mods, "@CUP_Terrains_Core")}\"", withWorkshop);
        // The extra arguments " -skipIntro " end the line without their trailing space.
        Assert.EndsWith(" -skipIntro", withWorkshop);

        var withLocal = Launch(useWorkshopRhs: false);
        Assert.Contains(rhsLocal, withLocal);
        Assert.DoesNotContain(rhsWorkshop, withLocal);

        // A blank Arma path throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => launcher.LaunchArma(" ", mods, false, false, ""));
    }

    [Fact]
    public void LauncherSettingsStore_GivesDefaultWithoutFile_AndWhatItSaved()
    {
        using var folder = new TempFolder();
        // The file sits under a DorsaTec folder that does not exist yet, so Save has to create it.
        var store = new LauncherSettingsStore(Path.Combine(folder.Path, "DorsaTec", "settings.json"));
        Assert.Equal(LauncherSettings.Default, store.Load());

        var saved = LauncherSettings.Default with { LastFolderPath = folder.Path, SkipRhsFiles = true, EnableLauncherLogs = false };
        store.Save(saved);

        // Save then Load gives a record equal to the one saved.
        Assert.Equal(saved, store.Load());
    }
}
