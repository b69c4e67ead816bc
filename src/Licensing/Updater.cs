/*
 * Updates the installed program. Installed works out the install scope from the running
 * executable's path. DownloadAsync fetches the installer only over HTTPS from the program's own
 * host, saves it to a temp folder, and deletes it if its size or header is wrong.
 * RunInstallerAsync starts it silently with that scope. The caller passes the downloaded path and
 * scope to RunInstallerAsync and may end the process when that returns true.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace GalroRio.Licensing;

public static class Updater
{
    public const string Folder = "GarnoTra Report Designer";

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };
    private static readonly Uri Site = new("https://reports.example/");

    /// <summary>How this running program is installed, judged by its path.</summary>
    public static InstallKind Installed(string? exe = null)
    {
        // Trimming and re-adding the backslash gives exactly one separator whether or not the
        // system folder path ends in one.
        string Dir(Environment.SpecialFolder f) => Environment.GetFolderPath(f).TrimEnd('\\') + "\\";
        exe ??= Environment.ProcessPath ?? "";
        // The trailing backslash after Folder stops a match on a sibling folder whose name only
        // begins with Folder. An empty or unrecognised path returns None.
        if (exe.StartsWith(Dir(Environment.SpecialFolder.ProgramFiles) + Folder + "\\", StringComparison.OrdinalIgnoreCase))
            return InstallKind.AllUsers;
        if (exe.StartsWith(Dir(Environment.SpecialFolder.LocalApplicationData) + "Programs\\" + Folder + "\\", StringComparison.OrdinalIgnoreCase))
            return InstallKind.CurrentUser;
        return InstallKind.None;
    }

    /// <summary>Only HTTPS addresses on the program's own server count as a download source.</summary>
    public static bool TrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, Site.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>Downloads the installer and checks it before anyone runs it.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress, CancellationToken ct)
    {
        // The address is checked before any request is made.
        if (!TrustedUrl(update.Url))
            throw new InvalidOperationException(L.F("ที่อยู่ดาวน์โหลดไม่ใช่ของ reports.example: {0}", update.Url));

        var dir = Path.Combine(Path.GetTempPath(), "GalroRio-update");
        Directory.CreateDirectory(dir);
        // FileMode.Create below overwrites any earlier file for the same version.
        var path = Path.Combine(dir, $"GarnoTra-ReportDesigner-Setup-{update.Version}.exe");

        using var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // When the server sends no length, the expected size is used instead. With no total at
        // all, no progress is reported. Example: 40960 of 81920 bytes reports 0.5.
        var total = response.Content.Headers.ContentLength ?? update.Size;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress?.Report(done / (double)total);
            }
        }

        // Check the size and the header; what arrived is not run.
        var size = new FileInfo(path).Length;
        bool headerOk;
        using (var stream = File.OpenRead(path))
            headerOk = stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
        // The size is compared only when an expected size is known. A file with fewer than two
        // bytes fails the header test, because ReadByte returns -1.
        if ((update.Size > 0 && size != update.Size) || !headerOk)
        {
            File.Delete(path);
            throw new IOException(L.T("ดาวน์โหลดตัวติดตั้งไม่ครบ — ลองใหม่อีกครั้ง"));
        }
        return path;
    }

    /// <summary>Starts the setup in the background; <c>true</c> means "it is coming — this process may end".</summary>
    /// <returns>
    /// When the setup must first ask for admin rights, this waits until another instance runs or
    /// the setup ends; then its exit code counts.
    /// </returns>
    public static async Task<bool> RunInstallerAsync(string path, InstallKind kind)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // Instances already running are counted before the start, so a rise can be told from
        // processes that were already there.
        var before = Running(name);
        Process? setup;
        try
        {
            // UseShellExecute lets Windows raise an elevation prompt; a launch that fails, for
            // example when that prompt is declined, ends up in the catch as a Win32Exception.
            setup = Process.Start(new ProcessStartInfo(path, InstallerArguments(kind)) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Info("update: installer not started: " + ex.Message);
            return false;
        }

        Log.Info($"update: installer {Path.GetFileName(path)} started ({kind})");
        // With no process object, or when no admin wait applies, the installer is taken as on its
        // way.
        if (setup == null || !WaitsForAdmin(kind, Environment.IsPrivilegedProcess)) return true;
        using (setup)
        {
            while (!setup.HasExited)
            {
                // More instances than before plus the one just started means the installer went on
                // in another process, so waiting stops. The loop polls every 150 ms and has no
                // cancellation.
                if (Running(name) > before + 1) return true;
                await Task.Delay(150);
            }
            Log.Info($"update: installer ended without installing (exit code {setup.ExitCode})");
            return setup.ExitCode == 0;
        }
    }

    /// <summary>
    /// Does a caller wait for the started installer? Only when it wants admin rights through
    /// <c>/ALLUSERS</c> and this process is not elevated already.
    /// </summary>
    public static bool WaitsForAdmin(InstallKind kind, bool elevated) => kind == InstallKind.AllUsers && !elevated;

    private static int Running(string name)
    {
        var all = Process.GetProcessesByName(name);
        // Only the count is needed, so the process handles are released at once.
        foreach (var p in all) p.Dispose();
        return all.Length;
    }

    /// <summary>
    /// Example: AllUsers gives "/SILENT /SUPPRESSMSGBOXES /NORESTART /update=1 /ALLUSERS"; any
    /// other kind gets /CURRENTUSER.
    /// </summary>
    public static string InstallerArguments(InstallKind kind) =>
        "/SILENT /SUPPRESSMSGBOXES /NORESTART /update=1 " + (kind == InstallKind.AllUsers ? "/ALLUSERS" : "/CURRENTUSER");
}
