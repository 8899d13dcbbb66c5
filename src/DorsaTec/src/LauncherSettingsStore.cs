/*
 * Loads and saves the launcher settings as indented JSON, at a given path or by default under the
 * user's application data folder. Load gives LauncherSettings.Default when the file is absent or
 * holds JSON null. Save creates the folder first, so the first save on a fresh machine works.
 */
namespace DorsaTec.src;

using System.Text.Json;

/// <summary>
/// Keeps LauncherSettings as JSON in &lt;ApplicationData&gt;/DorsaTec/settings.json.
/// </summary>
public sealed class LauncherSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public LauncherSettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "DorsaTec", "settings.json");
    }

    public LauncherSettings Load() =>
        File.Exists(_filePath)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_filePath)) ?? LauncherSettings.Default
            : LauncherSettings.Default;

    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
