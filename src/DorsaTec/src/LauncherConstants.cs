/*
 * Holds fixed launcher settings: repository URLs, external links, and the mod list with each mod's
 * local folder, optional workshop id and group. Lists derived from Mods are computed once during
 * type initialization. FileChecker uses ManagedModFolders to limit orphan deletion, and
 * LauncherService walks Mods to build the mod argument.
 */
namespace DorsaTec.src;

using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Major Code Smell", "S1075:URIs should not be hardcoded", Justification = "<Pending>")]
public static class LauncherConstants
{
    public const string PrimaryRepositoryUrl = "http://203.0.113.1:8080/";
    public const string FirstFallbackRepositoryUrl = "http://203.0.113.2/Repo/VALDANOR/";
    public const string SecondFallbackRepositoryUrl = "https://mirror.example/";
    /// <summary>
    /// Listed with the primary first, then the two fallbacks.
    /// </summary>
    public static readonly string[] RepositoryUrls =
    [
        PrimaryRepositoryUrl,
        FirstFallbackRepositoryUrl,
        SecondFallbackRepositoryUrl
    ];

    public const string ArmaSteamAppId = "107410";
    public const string TfarPluginRelativePath = "@TFAR\\teamspeak\\task_force_radio_3.6Compat.ts3_plugin";
    public const string WebsiteUrl = "https://community.example";
    public const string GuidesUrl = "https://community.example/guides/";
    public const string CalendarUrl = "https://community.example/calendar/";
    public const string DiscordUrl = "https://discord.com/invite/EXAMPLE";
    public const string TeamSpeakDownloadUrl =
        "https://files.teamspeak-services.com/releases/client/3.5.6/TeamSpeak3-Client-win64-3.5.6.exe";
    /// <summary>
    /// LauncherService builds its mod argument in this order. Only the CUP and RHS entries carry
    /// workshop ids; every Core entry passes null.
    /// </summary>
    public static readonly ModDefinition[] Mods =
    [
        new("@CUP_Terrains_Core", "583496184", ModGroup.Cup),
        new("@CUP_Terrains_Maps", "583544987", ModGroup.Cup),
        new("@RHSGREF", "843593391", ModGroup.Rhs),
        new("@RHSSAF", "843632231", ModGroup.Rhs),
        new("@RHSUSAF", "843577117", ModGroup.Rhs),
        new("@RHSAFRF", "843425103", ModGroup.Rhs),
        new("@VALDANOR_ACE", WorkshopId: null, ModGroup.Core),
        new("@VALDANOR_Mods", WorkshopId: null, ModGroup.Core),
        new("@VALDANOR_BAF", WorkshopId: null, ModGroup.Core),
        new("@VALDANOR_Islands", WorkshopId: null, ModGroup.Core),
        new("@VALDANOR_BW", WorkshopId: null, ModGroup.Core),
        new("@VALDANOR_Extra", WorkshopId: null, ModGroup.Core),
        new("@YuEmod", WorkshopId: null, ModGroup.Core),
        new("@TFAR", WorkshopId: null, ModGroup.Core)
    ];

    /// <summary>
    /// Static initializers run in text order, so these fields must stay below Mods; otherwise they
    /// would read it as null.
    /// </summary>
    public static readonly string[] CupWorkshopIds = GetWorkshopIds(ModGroup.Cup);
    public static readonly string[] RhsWorkshopIds = GetWorkshopIds(ModGroup.Rhs);
    public static readonly string[] ManagedModFolders = [.. Mods.Select(mod => mod.LocalFolder).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Entries with a blank id are skipped, so a group without ids yields an empty array.
    /// </summary>
    private static string[] GetWorkshopIds(ModGroup group) =>
        [.. Mods
            .Where(mod => mod.Group == group && !string.IsNullOrWhiteSpace(mod.WorkshopId))
            .Select(mod => mod.WorkshopId!)];
}
