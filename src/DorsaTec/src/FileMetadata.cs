namespace DorsaTec.src;

/// <summary>
/// A file of the repository: Path is its full URL, RelativePath its path under the repository root with '/'.
/// </summary>
public sealed record FileMetadata(
    string Path,
    string RelativePath,
    long Size,
    DateTime LastModified,
    long SizeTolerance,
    bool CheckLastModified);
