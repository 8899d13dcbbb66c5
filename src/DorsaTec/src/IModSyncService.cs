/*
 * Runs one whole sync of a mods folder, reporting stages and download progress.
 */
namespace DorsaTec.src;

public interface IModSyncService
{
    Task<SyncResult> SyncAsync(SyncRequest request, IProgress<SyncStatus>? status = null,
        IProgress<SyncProgress>? progress = null, CancellationToken ct = default);
}
