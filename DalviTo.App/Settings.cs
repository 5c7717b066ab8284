/*
 * Holds user preferences and persists them as indented JSON; properties missing from the file keep
 * the defaults set here.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviTo.App;

/// <summary>Per-user preferences, stored as JSON in the data directory.</summary>
public sealed class Settings
{
    public int Server { get; set; } = 1;
    public string ReviewType { get; set; } = "playbook";
    public bool DestinationLocked { get; set; }
    public string? DestinationPath { get; set; }
    public bool SkipBuildNotice { get; set; }

    static string FilePath => Path.Combine(App.DataRoot, "settings.json");

    /// <summary>
    /// Falls back to defaults when the file is missing, unreadable or malformed, or when it
    /// contains JSON null.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception) { }
        return new Settings();
    }

    /// <summary>
    /// Creates the data directory if needed. Write failures are swallowed, so a change that was not
    /// saved is not reported.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(App.DataRoot);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { }
    }
}
