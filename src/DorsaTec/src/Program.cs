/*
 * Command-line entry point that builds the services and runs either sync, which updates the mods
 * folder from the repository, or launch, which starts Arma 3 with the saved mods folder. Settings
 * are read once at start and decide logging, the default mods folder and whether RHS and CUP come
 * from the Workshop. Exit code 1 means bad usage, a handled error or files still out of sync.
 */
namespace DorsaTec.src;

using System.ComponentModel;
using Microsoft.Extensions.Logging;

public static class Program
{
    private const string Usage =
        "Usage:\n" +
        "  sync [modsFolder [repositoryUrl...]]  sync the mods folder with the repository\n" +
        "  launch <armaFolder>                   start Arma 3 with the mods";

    public static async Task<int> Main(string[] args)
    {
        var settingsStore = new LauncherSettingsStore();
        var settings = settingsStore.Load();
        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            // Logging is off unless the settings enable it; when on, every level goes to standard
            // error, leaving standard output to the program's own lines.
            if (settings.EnableLauncherLogs)
            {
                builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
            }
        });
        using var httpClient = new HttpClient();
        var fileChecker = new FileChecker(httpClient, loggerFactory.CreateLogger<FileChecker>());
        var fileDownloadService = new FileDownloadService(httpClient, loggerFactory.CreateLogger<FileDownloadService>());
        var modSyncService = new ModSyncService(fileChecker, fileDownloadService, loggerFactory.CreateLogger<ModSyncService>());
        var launcherService = new LauncherService(new ArmaInstallationService(), loggerFactory.CreateLogger<LauncherService>());

        try
        {
            switch (args)
            {
                // "sync" takes any further arguments as an optional folder and URLs; "launch"
                // matches only with exactly one argument after it.
                case ["sync", ..]:
                    return await SyncAsync(modSyncService, settingsStore, settings, args[1..]);
                case ["launch", var armaFolder]:
                    // The setting that skips syncing RHS or CUP files also makes the launch take
                    // that group from the Workshop.
                    launcherService.LaunchArma(armaFolder, settings.LastFolderPath, settings.SkipRhsFiles,
                        settings.SkipCupFiles, settings.AdditionalLaunchArguments);
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Only these two exception types become a message and exit code 1; any other exception
            // leaves Main.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static async Task<int> SyncAsync(IModSyncService modSyncService, LauncherSettingsStore settingsStore,
        LauncherSettings settings, string[] args)
    {
        // A folder on the command line is made absolute and saved as the new default before the
        // sync runs.
        var folder = settings.LastFolderPath;
        if (args.Length > 0)
        {
            folder = Path.GetFullPath(args[0]);
            settingsStore.Save(settings with { LastFolderPath = folder });
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            Console.WriteLine("No mods folder given and none saved: run sync <modsFolder>.");
            return 1;
        }

        // URLs after the folder replace the built-in repository list.
        var urls = args.Length > 1 ? args[1..] : LauncherConstants.RepositoryUrls;
        var request = new SyncRequest(folder, settings.SkipRhsFiles, settings.SkipCupFiles, urls);

        var shownLock = new object();
        var shown = string.Empty;
        var result = await modSyncService.SyncAsync(
            request,
            new SynchronousProgress<SyncStatus>(s => Console.WriteLine($"{s.Stage} {s.Message}")),
            new SynchronousProgress<SyncProgress>(p =>
            {
                // Reports can come from several download tasks at once, so the check and update of
                // shown share a lock.
                lock (shownLock)
                {
                    // One line each time the percentage or the file count changes.
                    var key = $"{p.Percentage} {p.Files}";
                    if (shown == key) return;
                    shown = key;
                    Console.WriteLine($"{p.Percentage}% {p.Downloaded}/{p.Total} bytes {p.Speed} files {p.Files} remaining {p.Remaining}");
                }
            }));

        Console.WriteLine($"Files on the server: {result.ServerFileCount}");
        Console.WriteLine($"Downloaded: {result.InitialDownloadCount} files, {result.InitialDownloadSize} bytes");
        Console.WriteLine($"Failed: {string.Join(", ", result.FailedFiles)}");
        Console.WriteLine($"Not in sync: {string.Join(", ", result.RemainingFiles.Select(f => f.RelativePath))}");
        return result.RemainingFiles.Count == 0 ? 0 : 1;
    }
}
