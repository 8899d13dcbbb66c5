/*
 * Downloads one URL to a path, reporting bytes as they arrive.
 */
namespace DorsaTec.src;

public interface IFileDownloadService
{
    Task DownloadFileAsync(string url, string savePath, IProgress<long>? progress = null,
        CancellationToken cancellationToken = default);
}
