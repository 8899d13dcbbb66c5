/*
 * Runs one sync of a mods folder against a remote repository in a fixed order: load the file list
 * from the first repository URL that answers, delete local files the list no longer holds, compare
 * to find what to fetch, download in parallel with retries, then compare again to verify. Stages
 * go to the status reporter. Byte counts go to the progress reporter through a
 * DownloadProgressTracker shared by all download tasks.
 */
namespace DorsaTec.src;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

public sealed class ModSyncService : IModSyncService
{
    private readonly IFileChecker _fileChecker;
    private readonly IFileDownloadService _fileDownloadService;
    private readonly ILogger<ModSyncService> _logger;

    public ModSyncService(IFileChecker fileChecker, IFileDownloadService fileDownloadService, ILogger<ModSyncService> logger)
    {
        _fileChecker = fileChecker;
        _fileDownloadService = fileDownloadService;
        _logger = logger;
    }

    public async Task<SyncResult> SyncAsync(SyncRequest request, IProgress<SyncStatus>? status = null,
        IProgress<SyncProgress>? progress = null, CancellationToken ct = default)
    {
        var serverFiles = await GetServerFilesAsync(request.RepositoryUrls, status, ct);

        status?.Report(new SyncStatus(SyncStage.DeletingOrphanedFiles));
        await _fileChecker.DeleteOrphanedFilesAsync(serverFiles, request.LocalPath, ct);

        status?.Report(new SyncStatus(SyncStage.CheckingFiles));
        var (filesToDownload, totalSize) = await _fileChecker.CompareFilesAsync(
            serverFiles, request.LocalPath, request.SkipRhsFiles, request.SkipCupFiles, ct);

        status?.Report(new SyncStatus(SyncStage.Downloading, $"{filesToDownload.Count} files, {totalSize} bytes"));
        var failedFiles = await DownloadFilesAsync(request, filesToDownload, totalSize, progress, ct);

        status?.Report(new SyncStatus(SyncStage.Verifying));
        // This second comparison sees the downloads just made, so its list holds the failed files
        // and anything else still out of sync.
        var (remainingFiles, _) = await _fileChecker.CompareFilesAsync(
            serverFiles, request.LocalPath, request.SkipRhsFiles, request.SkipCupFiles, ct);

        status?.Report(new SyncStatus(SyncStage.Completed));
        return new SyncResult(serverFiles.Count, filesToDownload.Count, totalSize, failedFiles, remainingFiles);
    }

    /// <summary>
    /// Tries the URLs in order and returns the first list that loads; with [down, repo] where down
    /// fails, FetchingFileList is reported twice and repo's list comes back. If every URL fails, or
    /// there are none, an InvalidOperationException carries the last error as its inner exception.
    /// </summary>
    private async Task<List<FileMetadata>> GetServerFilesAsync(
        IReadOnlyList<string> repositoryUrls, IProgress<SyncStatus>? status, CancellationToken ct)
    {
        Exception? lastError = null;
        foreach (var url in repositoryUrls)
        {
            status?.Report(new SyncStatus(SyncStage.FetchingFileList, url));
            try
            {
                return await _fileChecker.GetFilesFromRepoAsync(url, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The filter lets cancellation escape at once instead of moving on to the next
                // URL.
                _logger.LogWarning(ex, "Repository failed, trying the next one: {Url}", url);
                lastError = ex;
            }
        }

        throw new InvalidOperationException("No repository could be read.", lastError);
    }

    /// <summary>
    /// Returns the relative paths of files that used up MaxRetries attempts, in no set order since
    /// a ConcurrentBag gathers them. With a MaxRetries of zero or less, no request is made and
    /// every file counts as failed.
    /// </summary>
    private async Task<List<string>> DownloadFilesAsync(SyncRequest request, List<FileMetadata> files, long totalSize,
        IProgress<SyncProgress>? progress, CancellationToken ct)
    {
        var tracker = new DownloadProgressTracker(totalSize, files.Count,
            new SynchronousProgress<(int, long, long, string, string, string)>(p =>
                progress?.Report(new SyncProgress(p.Item1, p.Item2, p.Item3, p.Item4, p.Item5, p.Item6))));
        var failedFiles = new ConcurrentBag<string>();
        var options = new ParallelOptions { MaxDegreeOfParallelism = request.MaxParallelDownloads, CancellationToken = ct };

        await Parallel.ForEachAsync(files, options, async (file, token) =>
        {
            var savePath = Path.Combine(request.LocalPath, file.RelativePath);
            // Each attempt calls the download anew with the same URL and path; attemptBytes holds
            // only this attempt's bytes so they can be taken back if it fails.
            for (var attempt = 1; attempt <= request.MaxRetries; attempt++)
            {
                var attemptBytes = 0L;
                try
                {
                    await _fileDownloadService.DownloadFileAsync(file.Path, savePath,
                        new SynchronousProgress<long>(bytes =>
                        {
                            attemptBytes += bytes;
                            tracker.UpdateProgress(bytes);
                        }), token);
                    tracker.CompleteFile();
                    return;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // The bytes of a failed attempt come again with the next one.
                    tracker.UpdateProgress(-attemptBytes);
                    _logger.LogWarning(ex, "Download attempt {Attempt} of {MaxRetries} failed: {File}",
                        attempt, request.MaxRetries, file.RelativePath);
                }
            }

            // Reached only after every attempt threw; cancellation instead leaves through the
            // filter and ends Parallel.ForEachAsync with an exception.
            tracker.MarkAsFailed();
            failedFiles.Add(file.RelativePath);
        });

        return [.. failedFiles];
    }
}

/// <summary>
/// Passes each report on at once on the reporting thread, where Progress&lt;T&gt; would post it later.
/// </summary>
public sealed class SynchronousProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;

    public SynchronousProgress(Action<T> report) => _report = report;

    public void Report(T value) => _report(value);
}
