namespace GalroRio;

/// <summary>
/// Single file log under the user profile. Survives the process so a report
/// that ate a user's afternoon can be diagnosed without asking them to reproduce
/// it. Kept tiny and dependency-free — this is in the data path of every run.
/// </summary>
internal static class Log
{
    /// <summary>
    /// This serialises writers within this process only.
    /// </summary>
    static readonly object gate = new();

    public static void Info(string text) => Write(text);
    public static void Error(string what, Exception ex) => Write($"ERROR {what}: {ex}");

    static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                var p = Paths.Of("app.log");
                // Start fresh at 2 MB rather than growing a shop-floor PC without bound.
                if (File.Exists(p) && new FileInfo(p).Length > 2_000_000) File.Move(p, p + ".old", true);
                // Timestamps use local time and lines end in "\n" on every machine.
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n");
            }
        }
        catch { /* logging must never take the application down with it */ }
    }
}
