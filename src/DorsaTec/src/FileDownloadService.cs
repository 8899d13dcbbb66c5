/*
 * Streams one HTTP resource to disk through a ".download" temporary file, which replaces the
 * target only after the whole body is written. DownloadFileAsync does the transfer. On any
 * failure, cancellation included, it calls DeleteTemporaryFile and rethrows, so a partial file
 * never sits at the target path.
 */
namespace DorsaTec.src;

using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;

public sealed class FileDownloadService : IFileDownloadService
{
    private const int BufferSize = 81920;
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileDownloadService> _logger;

    public FileDownloadService(HttpClient httpClient, ILogger<FileDownloadService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    [SuppressMessage("Minor Code Smell", "S3444:\"IProgress<T>\" parameter should be ignored", Justification = "<Pending>")]
    public async Task DownloadFileAsync(string url, string savePath, IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Partial data goes to the sibling temp file; any existing file at savePath stays intact
        // until the final move.
        var tempPath = savePath + ".download";
        var directory = Path.GetDirectoryName(savePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }


        try
        {
            // ResponseHeadersRead returns before the body is buffered, so the body is copied in
            // 81920-byte chunks rather than held in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (responseStream)
            {
                var fileStream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    true);

                await using (fileStream)
                {
                    var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
                    var fileRead = 0L;

                    try
                    {
                        int bytesRead;
                        while ((bytesRead = await responseStream.ReadAsync(buffer, cancellationToken)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                            fileRead += bytesRead;
                            _logger.LogInformation("Загрузка файла: {Url} {Size}", url, fileRead);
                            // Reports each chunk's byte count, not the running total, so a
                            // listener must add the values up.
                            progress?.Report(bytesRead);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
                    }
                }
            }

            // Runs after both streams are disposed, since the temp file was opened with
            // FileShare.None. Overwrite replaces an older copy.
            File.Move(tempPath, savePath, true);
        }
        catch
        {
            DeleteTemporaryFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Logs and swallows its own errors, so the exception that triggered cleanup is the one that
    /// propagates.
    /// </summary>
    private void DeleteTemporaryFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось удалить временный файл загрузки: {Path}", tempPath);
        }
    }
}
