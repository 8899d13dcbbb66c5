/*
 * Holds the launcher's user preferences as an immutable record, with one shared default instance.
 */
namespace DorsaTec.src;

public sealed record LauncherSettings (
    string LastFolderPath,
    bool SkipRhsFiles,
    bool SkipCupFiles,
    string Language,
    string AdditionalLaunchArguments,
    bool EnableLauncherLogs)
{
    /// <summary>
    /// Default: Russian interface, no files skipped, launcher logs on.
    /// </summary>
    public static LauncherSettings Default { get; } = new(
        string.Empty,
        false,
        false,
        "ru",
        string.Empty,
        true);
}
