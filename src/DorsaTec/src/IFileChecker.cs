/*
 * Reads a repository's file list, compares a local folder against it to return the files to fetch
 * with their summed size, and deletes local files the list no longer holds.
 */
namespace DorsaTec.src;

public interface IFileChecker
{
    Task<List<FileMetadata>> GetFilesFromRepoAsync(string repositoryUrl, CancellationToken ct = default);

    Task<(List<FileMetadata> filesToDownload, long totalSize)> CompareFilesAsync(
        List<FileMetadata> serverFiles,
        string localPath,
        bool skipRHSFiles,
        bool skipCUPFiles,
        CancellationToken ct = default);

    Task DeleteOrphanedFilesAsync(List<FileMetadata> serverFiles, string localPath, CancellationToken ct = default);
}
