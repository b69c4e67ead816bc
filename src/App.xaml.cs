using System.Windows;

namespace GalroRio;

/// <summary>
/// Application shell. Owns process-wide concerns: persisted settings,
/// the single file log, and the last-chance exception surface so a failure
/// never dies silently on a shop-floor machine.
/// </summary>
public partial class App : Application
{
    public const string ProductName = "GarnoTra Report Designer";

    /// <summary>Version comes from the assembly.</summary>
    public static string Version =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --data <folder>: relocate the user's data (tests must never touch %APPDATA%).
        // Must be resolved before anything reads Paths.
        var args = e.Args;
        // A trailing "--data" with no folder after it is ignored, and the default root under
        // ApplicationData stays.
        var d = Array.IndexOf(args, "--data");
        if (d >= 0 && d + 1 < args.Length) Paths.Data = Path.GetFullPath(args[d + 1]);

        // The self-test runs only when "--selftest" is the first argument. It runs before
        // settings, language and the crash handler are set up, so it sees none of them.
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            // The process then ends only through the Shutdown call below, which carries the
            // self-test's result.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.InvokeAsync(async () =>
            {
                var code = await SelfTest.RunAsync(args[1]);
                // Any nonzero self-test result becomes exit code 1.
                Shutdown(code == 0 ? 0 : 1);
            });
            return;
        }

        // This is attached only after the self-test branch, so self-test failures are never caught
        // by this handler.
        DispatcherUnhandledException += OnUnhandled;
        Settings.Load();

        // --lang overrides the saved choice for this run (tests and demos).
        var l = Array.IndexOf(args, "--lang");
        // A trailing "--lang" with no value falls back to the saved language.
        L.Init(l >= 0 && l + 1 < args.Length ? args[l + 1] : Settings.Current.Language);

        GalroRio.Licensing.License.Init(null);
        var win = new MainWindow(args);
        MainWindow = win;
        win.Show();
    }

    /// <summary>Apply a language and restart. Does nothing if the user cancels (unsaved work).</summary>
    public static void SwitchLanguage(string language)
    {
        // Choosing the current language again neither prompts nor restarts.
        if (Settings.Current.Language == language) return;
        // Closing the window is the ordinary unsaved-work gate.
        if (Current.MainWindow is MainWindow m && !m.CloseForRestart()) return;

        Settings.Current.Language = language;
        Settings.Save();
        var exe = Environment.ProcessPath!;
        // Re-launch with the rest of the arguments, less "--lang" and its value; the saved language
        // rebuilds the strings.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        var l = args.IndexOf("--lang");
        if (l >= 0) args.RemoveRange(l, Math.Min(2, args.Count - l));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
        });
        // The new process has already been started when this one shuts down.
        Current.Shutdown();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("unhandled", e.Exception);
        MessageBox.Show(Errors.Describe(e.Exception), ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true; // keep the designer alive; the work-in-progress is still in memory
    }
}
