/*
 * Immutable records describing a sync job: the request settings, progress figures, the current
 * stage with an optional message, and the final result.
 */
using System.Collections.Generic;

namespace DorsaTec.src;

/// <summary>
/// Unless a caller overrides them, up to 20 downloads run in parallel and each gets 3 retries.
/// </summary>
public sealed record SyncRequest(
    string LocalPath,
    bool SkipRhsFiles,
    bool SkipCupFiles,
    IReadOnlyList<string> RepositoryUrls,
    int MaxParallelDownloads = 20,
    int MaxRetries = 3);

public sealed record SyncProgress(
    int Percentage,
    long Downloaded,
    long Total,
    string Speed,
    string Files,
    string Remaining);

public sealed record SyncStatus(SyncStage Stage, string? Message = null);

public sealed record SyncResult(
    int ServerFileCount,
    int InitialDownloadCount,
    long InitialDownloadSize,
    IReadOnlyList<string> FailedFiles,
    IReadOnlyList<FileMetadata> RemainingFiles);
