namespace GalroRio;

/// <summary>
/// Where saved state lives. Connections, settings and the log all sit under one
/// root so a support bundle can collect them in one move. Tests override the root
/// — they must never touch the user's real designs or credentials.
/// </summary>
internal static class Paths
{
    public static string Data { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalroRio");

    /// <summary>
    /// The folder is created on every call, so callers can write straight away. Paths are built
    /// from Data each time, so a root set by --data takes effect.
    /// </summary>
    public static string Of(string name)
    {
        Directory.CreateDirectory(Data);
        return Path.Combine(Data, name);
    }

    /// <summary>
    /// Write via temp file + move. A plain <c>File.WriteAllText</c> truncates the
    /// destination first, so a crash mid-write would destroy a connection profile
    /// the user typed an hour earlier. Settings able to destroy themselves are worse
    /// than settings that fail to save.
    /// </summary>
    public static void WriteAtomic(string path, string text)
    {
        // The temp file sits beside the target, so the move stays on one volume. A temp file left
        // behind by a crash is simply overwritten on the next save.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
        // Overwrite is on, so this replaces the existing file in one step.
        File.Move(tmp, path, true);
    }
}
