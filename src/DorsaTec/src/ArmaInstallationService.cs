namespace DorsaTec.src;

/// <summary>
/// Arma 3 sits in &lt;library&gt;/steamapps/common/Arma 3 and its Workshop mods in
/// &lt;library&gt;/steamapps/workshop/content/&lt;app id&gt;.
/// </summary>
public sealed class ArmaInstallationService : IArmaInstallationService
{
    public string GetWorkshopPath(string armaPath) =>
        Path.GetFullPath(Path.Combine(armaPath, "..", "..", "workshop", "content", LauncherConstants.ArmaSteamAppId));
}
