using System.Text.Json;

namespace GalroRio;

/// <summary>
/// Per-application state that is not part of any one design: connection profiles,
/// recent files, and UI memory. Persisted as JSON in the user profile so a shop-floor
/// PC keeps its setup across versions.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Load replaces this instance outright, so a reference held from before Load no longer sees
    /// the live settings.
    /// </summary>
    public static Settings Current { get; private set; } = new();

    public string Language { get; set; } = "th";
    public List<OdooConnection> Connections { get; set; } = new();
    public string? LastConnection { get; set; }
    public List<string> RecentFiles { get; set; } = new();
    public double Snap { get; set; } = 0.5;  // millimetres
    public bool ShowGrid { get; set; } = true;
    public double FieldsWidth { get; set; } = 280;      // field-list pane
    public double PropertiesWidth { get; set; } = 300;  // right dock; both persisted

    public void AddRecent(string path)
    {
        // Matching ignores case, as Windows paths do. The newly given spelling replaces the old
        // one.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // Only the 10 newest are kept. An 11th entry pushes the oldest off the end.
        if (RecentFiles.Count > 10) RecentFiles.RemoveRange(10, RecentFiles.Count - 10);
        // Each call writes settings.json, not just the in-memory list.
        Save();
    }

    public static void Load()
    {
        try
        {
            // A file holding only the literal null yields defaults. Properties absent from the
            // file keep their initialiser values.
            Current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.Of("settings.json")), Json.Options) ?? new Settings();
        }
        catch
        {
            // A missing or corrupted settings file must never prevent the designer opening:
            // defaults are always a valid state to run in.
            Current = new Settings();
        }
    }

    public static void Save()
    {
        try
        {
            // A failed save is only logged, and the caller is never told.
            Paths.WriteAtomic(Paths.Of("settings.json"), JsonSerializer.Serialize(Current, Json.Options));
        }
        catch (Exception ex) { Log.Error("settings", ex); }
    }
}
