/*
 * Crawls an HTTP directory-listing site breadth-first to build a list of remote files, each with a
 * size, a size tolerance and a modification time. It then compares that list against a local
 * folder to choose files to download, and deletes local files under managed mod folders that the
 * list lacks. GetFilesFromRepoAsync fetches each listing page. ParseDirectoryListing and
 * GetDirectoryListingMatches turn the page's HTML into entries, and ParseSize turns rounded sizes
 * such as "1.5M" into bytes plus a tolerance. CompareFilesAsync runs ShouldDownload in parallel.
 * Local and server paths are matched as lowercased, slash-separated relative paths.
 */
namespace DorsaTec.src;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

public class FileChecker : IFileChecker
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileChecker> _logger;
    private readonly bool _skipRHSFiles;
    private readonly bool _skipCUPFiles;

    public FileChecker(
        HttpClient httpClient,
        ILogger<FileChecker> logger,
        bool skipRHSFiles = false,
        bool skipCUPFiles = false)
    {
        _httpClient = httpClient;
        _logger = logger;
        _skipRHSFiles = skipRHSFiles;
        _skipCUPFiles = skipCUPFiles;
        _logger.LogDebug("FileChecker initialized");
    }

    /// <summary>
    /// Returns only files, never folders. Any failed request, non-success status or unparsable page
    /// aborts the whole scan with InvalidOperationException, so a partial list is never returned.
    /// Cancellation propagates as OperationCanceledException.
    /// </summary>
    public async Task<List<FileMetadata>> GetFilesFromRepoAsync(string repositoryUrl, CancellationToken ct = default)
    {
        _logger.LogInformation("Fetching files from repository: {Url}", repositoryUrl);
        var files = new List<FileMetadata>();
        // Without the trailing slash, a root ending in "/Repo" would count as a file, so "sub/"
        // would resolve beside it and IsBaseOf would fail for its children.
        var repositoryRoot = EnsureTrailingSlash(new Uri(repositoryUrl));
        // Computed once per repository and copied into every FileMetadata, so ShouldDownload can
        // decide per file without knowing the host.
        var checkLastModified = ShouldCheckLastModified(repositoryRoot);

        var queue = new Queue<string>();
        queue.Enqueue(repositoryRoot.ToString());

        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = queue.Dequeue();
            _logger.LogTrace("Processing directory: {Dir}", dir);

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.GetAsync(dir, ct);
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so cancellation is not wrapped in the
                // InvalidOperationException below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get directory content: {Dir}", dir);
                throw new InvalidOperationException("Failed to get directory content: " + dir, ex);
            }

            // Disposes the response at the end of each loop pass, however the pass ends.
            using var ownedResponse = response;

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get directory content: {Dir}. Status: {Status}", dir, response.StatusCode);
                throw new InvalidOperationException(
                    $"Failed to get directory content: {dir}. Status: {response.StatusCode}");
            }

            var htmlContent = await response.Content.ReadAsStringAsync(ct);
            var items = ParseDirectoryListing(htmlContent, dir);

            if (items.Count == 0)
            {
                // Пустой список чаще всего означает изменение формата страницы, а не настоящую пустую папку.
                _logger.LogWarning("Directory listing is empty or could not be parsed: {Dir}", dir);
                throw new InvalidOperationException("Directory listing is empty or could not be parsed: " + dir);
            }

            foreach (var item in items)
            {
                if (item.IsFolder)
                {
                    // Folder entries are already absolute URLs, so a later pass fetches them as
                    // they are.
                    queue.Enqueue(item.Path);
                    continue;
                }

                // Files outside the root take their path from the absolute URL path. Paths that
                // are rooted, contain ':' or contain a '..' segment are dropped here rather than
                // failing later in GetLocalPath.
                var relativePath = GetRelativePath(repositoryRoot, item.Path);
                if (!IsContainedRelativePath(relativePath))
                {
                    _logger.LogWarning("Skipping file with invalid relative path: {Path}", item.Path);
                    continue;
                }

                if (_skipRHSFiles && relativePath.Contains("@RHS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_skipCUPFiles && relativePath.Contains("@CUP", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                files.Add(new FileMetadata(item.Path, relativePath, item.Size, item.LastModified, item.SizeTolerance, checkLastModified));
            }
        }

        _logger.LogInformation("Successfully retrieved {Count} files", files.Count);
        return files;
    }

    /// <summary>
    /// Resolves each link against the page URL, so "sub/" on a page ending "/Repo/" becomes
    /// ".../Repo/sub/". A trailing slash marks a folder. An unparsable date becomes
    /// DateTime.MinValue, and sizes go through ParseSize.
    /// </summary>
    private List<(string Path, long Size, long SizeTolerance, DateTime LastModified, bool IsFolder)> ParseDirectoryListing(
        string htmlContent, string baseUrl)
    {
        var items = new List<(string, long, long, DateTime, bool)>();
        var baseUri = new Uri(baseUrl);

        foreach (Match match in GetDirectoryListingMatches(htmlContent))
        {
            var href = match.Groups["name"].Value;
            // The parent link, the ".a3s/" folder and ".zsync" files are never returned.
            if (href == "../" || href.Equals(".a3s/", StringComparison.OrdinalIgnoreCase) || href.EndsWith(".zsync", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var dateStr = match.Groups["date"].Value.Trim();
            var sizeStr = match.Groups["size"].Value.Trim();
            var isDir = href.EndsWith("/");

            var fullPath = new Uri(baseUri, href).ToString();

            if (!TryParseDirectoryDate(dateStr, out var lastModified))
            {
                // In ShouldDownload, a MinValue server time is never later than the local time, so
                // the date check cannot fire and the file is judged by size alone.
                lastModified = DateTime.MinValue;
            }

            var (size, sizeTolerance) = ParseSize(sizeStr);

            items.Add((fullPath, size, sizeTolerance, lastModified, isDir));
            _logger.LogDebug("path {} size {} tolerance {} date {} dir {}", fullPath, size, sizeTolerance, lastModified, isDir);
        }

        return items;
    }

    /// <summary>
    /// Tries the whitespace-separated layout (dd-MMM-yyyy dates) first. It falls back to the
    /// table-cell layout (yyyy-mm-dd dates) only when the first finds nothing, so a page matching
    /// both is read with the first. The size group also accepts "-".
    /// </summary>
    private static MatchCollection GetDirectoryListingMatches(string htmlContent)
    {
        const string nginxPattern =
            // dd-MMM-yyyy hh:mm
            @"<a href=""(?<name>[^""]+)"">[^<]+</a>" +
            @"\s+(?<date>\d{2}-[A-Za-z]{3}-\d{4}\s+\d{2}:\d{2})" +
            @"\s+(?<size>[\d.-]+[KMG]?)" +
            @"\s*";

        const string apachePattern =
            // yyyy-mm-dd hh:mm
            @"<a href=""(?<name>[^""]+)"">[^<]+</a></td><td[^>]*>" +
            @"\s*(?<date>\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2})\s*</td>" +
            @"<td[^>]*>\s*(?<size>[\d.-]+[KMG]?)\s*</td>";

        var nginxMatches = Regex.Matches(htmlContent, nginxPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (nginxMatches.Count > 0)
            return nginxMatches;

        return Regex.Matches(htmlContent, apachePattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [SuppressMessage("Minor Code Smell", "S2221:\"Exception\" should not be caught when not required by called methods", Justification = "<Pending>")]
    private static bool TryParseDirectoryDate(string dateStr, out DateTime date)
    {
        // Both listing formats are tried with the invariant culture and read as UTC, so the result
        // has Kind Utc and a later ToUniversalTime leaves it unchanged.
        return DateTime.TryParseExact(dateStr,
            ["dd-MMM-yyyy HH:mm", "yyyy-MM-dd HH:mm"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out date);
    }

    /// <summary>
    /// A plain byte count is exact and gets zero tolerance. A size with a unit gets a tolerance of
    /// one step in its last shown digit, because the listing rounded it.
    /// </summary>
    private static (long Size, long SizeTolerance) ParseSize(string sizeStr)
    {
        // Folders list "-" and get size 0.
        if (string.IsNullOrWhiteSpace(sizeStr) || sizeStr == "-")
        {
            return (0, 0);
        }

        var units = new Dictionary<string, long>
        {
            ["K"] = 1024,
            ["M"] = 1048576,
            ["G"] = 1073741824
        };

        var match = Regex.Match(sizeStr, @"^([\d.]+)([KMG]?)$");
        // Only digits with an optional upper-case K, M or G pass, so text such as "1.5k" yields
        // (0, 0).
        if (!match.Success)
            return (0, 0);

        var number = decimal.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var unit = match.Groups[2].Value.ToUpper();
        var multiplier = units.TryGetValue(unit, out var m) ? m : 1;

        // The cast truncates: "1.5K" gives 1536, and "1.3K" gives 1331 from 1331.2.
        var size = (long)(number * multiplier);

        if (unit.Length == 0) // в байтах — размер точный
            return (size, 0);

        var numberStr = match.Groups[1].Value;
        var dotIndex = numberStr.IndexOf('.');
        var decimals = dotIndex < 0 ? 0 : numberStr.Length - dotIndex - 1;

        // Example: "1.5M" has one decimal, so step = 1048576 / 10 = 104857.6 and the tolerance is
        // 104858. For "12K" the step is 1024, which is the tolerance.
        var step = multiplier / (decimal)Math.Pow(10, decimals);
        // Ceiling гарантирует покрытие реального округления вверх; max 1 — чтобы не ронять в точное равенство.
        var tolerance = Math.Max(1L, (long)Math.Ceiling(step));

        return (size, tolerance);
    }

    /// <summary>
    /// Checks files concurrently with Parallel.ForEachAsync's default parallelism. The returned
    /// list does not keep serverFiles' order, and totalSize sums the server sizes of the chosen
    /// files. A file whose check throws, including an invalid path from GetLocalPath, is logged and
    /// left out of the list. The RHS/CUP filters here use the arguments, not the constructor flags.
    /// </summary>
    public async Task<(List<FileMetadata> filesToDownload, long totalSize)> CompareFilesAsync(
        List<FileMetadata> serverFiles,
        string localPath,
        bool skipRHSFiles,
        bool skipCUPFiles,
        CancellationToken ct = default)
    {
        var filesToDownload = new ConcurrentBag<FileMetadata>();
        var totalSize = 0L;

        await Parallel.ForEachAsync(serverFiles, ct, async (serverFile, token) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if ((skipRHSFiles && serverFile.RelativePath.Contains("@RHS", StringComparison.OrdinalIgnoreCase)) ||
                    (skipCUPFiles && serverFile.RelativePath.Contains("@CUP", StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.LogInformation("Skipping file: {File} (RHS/CUP filter)", serverFile.Path);
                    return;
                }

                var localFilePath = GetLocalPath(serverFile, localPath);
                if (ShouldDownload(serverFile, localFilePath, token))
                {
                    filesToDownload.Add(serverFile);
                    // Interlocked keeps the shared sum correct across parallel callbacks.
                    Interlocked.Add(ref totalSize, serverFile.Size);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the whole loop instead of being logged per file.
                throw;
            }
            catch (Exception ex)
            {
                // Сбой проверки одного файла не прерывает все остальные файлы: осознанная изоляция ошибок.
                _logger.LogWarning(ex, "Error checking file: {Url}", serverFile.Path);
            }
        });

        return (filesToDownload.ToList(), totalSize);
    }
    /// <summary>
    /// Scans only managed mod folders, deleting files whose relative path is not on the server
    /// list. Failures are logged and rethrown.
    /// </summary>
    public async Task DeleteOrphanedFilesAsync(
        List<FileMetadata> serverFiles,
        string localPath,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Cleaning orphaned files in: {Path}", localPath);

            // An empty list would make every file under the managed folders an orphan, so cleanup
            // is refused.
            if (serverFiles.Count == 0)
            {
                _logger.LogWarning("Server file list is empty. Orphaned files cleanup aborted.");
                throw new InvalidOperationException("Server file list is empty. Orphaned files cleanup aborted.");
            }

            // Only top-level folders named in LauncherConstants.ManagedModFolders are scanned;
            // files directly in localPath and all other folders stay untouched.
            var allowedDirs = new HashSet<string>(LauncherConstants.ManagedModFolders, StringComparer.OrdinalIgnoreCase);

            // Keys are lowercased paths with '/', such as "@tfar/addons/a.pbo", matching the keys
            // ProcessDirectoryAsync builds from local files.
            var serverEntries = new HashSet<string>(
                serverFiles.Select(GetNormalizedRelativePath),
                StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(localPath))
            {
                _logger.LogWarning("Local directory does not exist: {Path}", localPath);
                return;
            }

            var topLevelDirs = Directory.EnumerateDirectories(localPath)
                .Where(dir => allowedDirs.Contains(Path.GetFileName(dir)))
                .ToList();

            // Folders are processed one after another, each on its own background task.
            foreach (var dir in topLevelDirs)
            {
                await ProcessDirectoryAsync(dir, localPath, serverEntries, ct);
            }

            _logger.LogInformation("Orphaned files cleanup completed");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting orphaned files");
            throw;
        }
    }
    /// <summary>
    /// Downloads when the file is missing or its length is outside the server size ± tolerance.
    /// When the size fits, the file still downloads if CheckLastModified is set and the server time
    /// is more than one second after the local write time.
    /// </summary>
    private bool ShouldDownload(FileMetadata serverFile, string localPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(localPath))
        {
            _logger.LogWarning("File missing locally: {File}", serverFile.Path);
            return true;
        }

        var localFile = new FileInfo(localPath);
        var mustDownload = false;

        // Проверка размера с учётом допуска на операции округления
        var minAllowedSize = Math.Max(0, serverFile.Size - serverFile.SizeTolerance);
        var maxAllowedSize = serverFile.Size + serverFile.SizeTolerance;

        // Example: "1.5M" gives 1572864 ± 104858, so local lengths from 1468006 to 1677722 pass.
        if (localFile.Length < minAllowedSize || localFile.Length > maxAllowedSize)
        {
            _logger.LogWarning("Size mismatch: {File} (Local: {LocalSize}, Server: {ServerSize}, Tolerance: {Tolerance})",
                serverFile.Path, localFile.Length, serverFile.Size, serverFile.SizeTolerance);
            mustDownload = true;
        }

        var localTime = localFile.LastWriteTimeUtc;
        // Both times are UTC: LastWriteTimeUtc is, and parsed dates already have Kind Utc.
        var serverTime = serverFile.LastModified.ToUniversalTime();

        if (!mustDownload && serverFile.CheckLastModified && serverTime > localTime.AddSeconds(1))
        {
            _logger.LogWarning("Newer version available: {File} (Local: {LocalDate}, Server: {ServerDate})",
                serverFile.Path, localTime, serverTime);
            mustDownload = true;
        }
        else if (!mustDownload && !serverFile.CheckLastModified && serverTime > localTime.AddSeconds(1))
        {
            _logger.LogInformation(
                "Ignoring newer server timestamp for same-sized file: {File} (Local: {LocalDate}, Server: {ServerDate})",
                serverFile.Path, localTime, serverTime);
        }
        _logger.LogWarning("File checked {File} - {download?}", serverFile.Path, mustDownload);
        return mustDownload;
    }

    /// <summary>
    /// Throws InvalidOperationException unless the combined path resolves inside basePath; an empty
    /// basePath means the current directory.
    /// </summary>
    private string GetLocalPath(FileMetadata file, string basePath)
    {
        var relativePath = file.RelativePath;
        if (!IsContainedRelativePath(relativePath))
        {
            throw new InvalidOperationException("Invalid relative path: " + relativePath);
        }

        var combined = Path.Combine(basePath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        var fullBaseWithSeparator = Path.EndsInDirectorySeparator(fullBase)
            ? fullBase
            : fullBase + Path.DirectorySeparatorChar;
        // The separator is appended so a base such as "C:\Mods" does not also accept "C:\Mods2\x".
        // Case is ignored.
        if (!Path.GetFullPath(combined).StartsWith(fullBaseWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Invalid relative path: " + relativePath);
        }

        return combined;
    }

    /// <summary>
    /// Rejects blank paths, rooted paths, any ':', and any '..' segment split on either slash.
    /// </summary>
    private static bool IsContainedRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || relativePath.Contains(':'))
            return false;

        return !relativePath.Split('/', '\\').Any(segment => segment == "..");
    }
    private string GetNormalizedRelativePath(FileMetadata file)
    {
        // NORMALIZATION: Lowercase
        return file.RelativePath.ToLowerInvariant();
    }
    private static Uri EnsureTrailingSlash(Uri uri) =>
        uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? uri
            : new Uri(uri.AbsoluteUri + "/");

    /// <summary>
    /// Unescapes the result, so "dir/a%20b.pbo" becomes "dir/a b.pbo".
    /// </summary>
    private static string GetRelativePath(Uri repositoryRoot, string url)
    {
        var itemUri = new Uri(url);
        if (!repositoryRoot.IsBaseOf(itemUri))
        {
            return Uri.UnescapeDataString(itemUri.AbsolutePath.TrimStart('/'));
        }

        return Uri.UnescapeDataString(repositoryRoot.MakeRelativeUri(itemUri).ToString());
    }

    /// <summary>
    /// Every host except this one keeps the date comparison.
    /// </summary>
    private static bool ShouldCheckLastModified(Uri repositoryRoot) =>
        // У этого зеркала дата изменения на сервере часто нормализуется, поэтому сравнение
        // mtime дает ложные «новые версии», а загрузка этого не чинит и лишь перекачивает одни и те же файлы.
        !repositoryRoot.Host.Equals("mirror.example", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Runs the recursive walk on a thread-pool thread and deletes each file whose lowercased path
    /// relative to basePath is not in serverEntries. Directories are kept, even when left empty.
    /// </summary>
    private async Task ProcessDirectoryAsync(
        string directory,
        string basePath,
        HashSet<string> serverEntries,
        CancellationToken ct)
    {
        await Task.Run(() =>
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var relativePath = Path.GetRelativePath(basePath, file)
                    .Replace(Path.DirectorySeparatorChar, '/')
                    .ToLowerInvariant();

                if (!serverEntries.Contains(relativePath))
                {
                    _logger.LogInformation("Deleting orphaned file: {File}", file);
                    File.Delete(file);
                }
            }
        }, ct);
    }
}
