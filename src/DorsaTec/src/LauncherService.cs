/*
 * Starts arma3_x64.exe from armaPath with a mod list built from LauncherConstants.Mods. A CUP or
 * RHS mod comes from the workshop folder when its flag is set; every other mod comes from the
 * local mods folder. Each path is quoted, and the paths are joined with ';' into one argument.
 */
namespace DorsaTec.src;

using System.Diagnostics;
using Microsoft.Extensions.Logging;

public sealed class LauncherService : ILauncherService
{
    private readonly IArmaInstallationService _armaInstallationService;
    private readonly ILogger<LauncherService> _logger;

    public LauncherService(IArmaInstallationService armaInstallationService, ILogger<LauncherService> logger)
    {
        _armaInstallationService = armaInstallationService;
        _logger = logger;
    }

    public void LaunchArma(string armaPath, string localModsPath, bool useWorkshopRhs, bool useWorkshopCup, string additionalArguments)
    {
        if (string.IsNullOrWhiteSpace(armaPath))
            throw new InvalidOperationException("Путь к Arma 3 пустой.");

        // BuildModPaths is lazy, so GetWorkshopPath is called here, inside string.Join.
        var arguments = BuildArguments(
            string.Join(";", BuildModPaths(armaPath, localModsPath, useWorkshopRhs, useWorkshopCup)),
            additionalArguments);

        var executable = Path.Combine(armaPath, "arma3_x64.exe");
        _logger.LogInformation("Строка запуска {Executable}, {Arguments}", executable, arguments);

        // UseShellExecute must be true for the "runas" verb, which requests elevation. The
        // returned process is not kept.
        Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            WorkingDirectory = armaPath,
            UseShellExecute = true,
            Verb = "runas"
        });
    }

    /// <summary>
    /// Example result: -noLauncher -nosplash -world=empty -mod="a";"b" -extra. Extra arguments are
    /// trimmed and appended as a single string.
    /// </summary>
    private static string BuildArguments(string modsPaths, string additionalArguments)
    {
        var arguments = new List<string>
        {
            "-noLauncher",
            "-nosplash",
            "-world=empty",
            "-mod=" + modsPaths
        };

        if (!string.IsNullOrWhiteSpace(additionalArguments))
        {
            arguments.Add(additionalArguments.Trim());
        }

        return string.Join(" ", arguments);
    }

    private IEnumerable<string> BuildModPaths(string armaPath, string localModsPath, bool useWorkshopRhs, bool useWorkshopCup)
    {
        var workshopPath = _armaInstallationService.GetWorkshopPath(armaPath);
        foreach (var mod in LauncherConstants.Mods)
        {
            // A CUP or RHS mod without a workshop id still falls back to its local folder.
            var modPath = ((mod.Group == ModGroup.Cup && useWorkshopCup) ||
                           (mod.Group == ModGroup.Rhs && useWorkshopRhs)) &&
                          !string.IsNullOrWhiteSpace(mod.WorkshopId)
                ? Path.Combine(workshopPath, mod.WorkshopId!)
                : Path.Combine(localModsPath, mod.LocalFolder);

            // Quoting keeps paths that contain spaces intact inside the single -mod argument.
            yield return "\"" + modPath + "\"";
        }
    }
}
