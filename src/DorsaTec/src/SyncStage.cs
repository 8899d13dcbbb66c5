namespace DorsaTec.src;

/// <summary>
/// The steps of a sync run, in the order they run.
/// </summary>
public enum SyncStage
{
    FetchingFileList,
    DeletingOrphanedFiles,
    CheckingFiles,
    Downloading,
    Verifying,
    Completed
}
