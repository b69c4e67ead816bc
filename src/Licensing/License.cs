/*
 * Works out whether this install may use the features that need an SN: a 30-day trial, a signed
 * token bound to this machine, or blocked. Init loads the JSON state file and the registry trial
 * start, then Evaluate derives Status, TrialDaysLeft and Info from that shared static state. Every
 * later change (Accept, DeactivateAsync, CheckAsync, trial registration) edits state, calls
 * Evaluate, then Save, in that order. Tokens arrive from ActivateAsync or ImportFile and all pass
 * through Accept and Verify. BackgroundAsync runs the periodic work: trial registration, licence
 * rechecks, daily reminders and update polling.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GalroRio.Licensing;

/// <summary>A newer release advertised by the licence server.</summary>
public sealed record UpdateInfo(string Version, string Url, long Size, string Notes);

/// <summary>
/// License model for the commercial edition.
///
/// Anyone can open, edit and save the designer; what needs an SN is connecting to Odoo.
///
/// States:
///   trial    — within 30 days of first run (clock-back safe, see <see cref="Status"/>)
///   licensed — a valid SN + token for this machine (expiry optional)
///   expired  — the token's expiry date has passed
///   blocked  — time is out and no SN: the app still renders and prints, it cannot connect to Odoo
/// </summary>
public static partial class License
{
    public const string Product = "reportdesigner";
    public const int TrialDays = 30;
    public const string BuyUrl = "https://garnotra.co.th/software/reportdesigner";
    public const string OfflineUrl = "https://garnotra.co.th/software/activate";

    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string SnPrefix = "RD";
    private const string RegistryPath = @"Software\GarnoTra\ReportDesigner";

    /// <summary>PEM SPKI (P-256) key that verifies licence tokens.</summary>
    private const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5k4H6R6blT6ewAI0bU2iJMzGK9jb\n" +
        "ZybEB3um0l49wynaA2YpLVinJpEKAraZxOPNHnWy8/M6gegg1e1khQEY9w==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// One shared client for every server call. A request that runs past 20 seconds surfaces as
    /// TaskCanceledException, which the callers treat as offline.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Trial and a full TrialDays are only defaults until Init runs Evaluate. After that, Status is
    /// Licensed only while Info is non-null, which Summary relies on when it dereferences Info.
    /// </summary>
    public static LicenseStatus Status { get; private set; } = LicenseStatus.Trial;
    public static int TrialDaysLeft { get; private set; } = TrialDays;
    public static LicenseInfo? Info { get; private set; }
    public static UpdateInfo? Newer { get; private set; }
    /// <summary>Raised when the status, the licence or an available update changes.</summary>
    public static event Action? Changed;
    /// <summary>
    /// Computed once by the static initializer on first use of the class, before Init runs. It
    /// therefore ignores useRegistry and may read or create the HKCU fallback value even under the
    /// test harness.
    /// </summary>
    public static string MachineId { get; } = ComputeMachineId();

    /// <summary>OBRD_LICENSE_SERVER overrides the licence server; otherwise the live site is used.</summary>
    private static string Server =>
        (Environment.GetEnvironmentVariable("OBRD_LICENSE_SERVER") is { Length: > 0 } s
            ? s.TrimEnd('/')
            : "https://garnotra.co.th");
    /// <summary>
    /// Sent as "version" in activate, trial and latest requests. CheckForUpdateAsync also parses it
    /// with Version.TryParse to compare against the server's release.
    /// </summary>
    public static string AppVersion => App.Version;
    /// <summary>
    /// Not readonly because Init replaces it when an isolated directory is given. Save creates the
    /// folder if it is missing.
    /// </summary>
    private static string statePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalroRio", "license.json");

    // ── activation flow ────────────────────────────────────

    private static bool useRegistry = true;
    /// <summary>
    /// All persistent licence data lives here. It is serialized whole by Save, so every mutation
    /// must be followed by Save to survive a restart.
    /// </summary>
    private static State state = new();

    /// <param name="isolatedDir">test harness only — keeps state in this directory and leaves the registry alone</param>
    public static void Init(string? isolatedDir = null)
    {
        // The isolated path must be set before the file is read below. Turning off useRegistry
        // also makes ReadRegistryTrialStart return null and WriteRegistryTrialStart do nothing.
        if (isolatedDir is not null) { statePath = Path.Combine(isolatedDir, "license.json"); useRegistry = false; }

        try
        {
            if (File.Exists(statePath))
                state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) ?? new State();
        }
        catch (Exception e)
        {
            // A corrupt file drops the token and LastSeen, but the registry trial start merged
            // below still keeps the trial from restarting.
            Log.Error("license state unreadable", e);
            state = new State();
        }

        // The earliest trial start from the state file and HKCU wins, so deleting
        // the json or reinstalling on the same profile does not restart the trial.
        var regStart = ReadRegistryTrialStart();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Falls back to today only when neither source has a date, so a first run starts the trial
        // now. For example, json day 100 and registry day 95 give day 95.
        state.TrialStart = Earliest(state.TrialStart, regStart) ?? today;
        // Also runs when the registry had no value, since null differs from any date, so the
        // registry is seeded on first run.
        if (regStart != state.TrialStart) WriteRegistryTrialStart(state.TrialStart.Value);
        Evaluate();
        Save();
    }

    private static DateOnly? Earliest(DateOnly? a, DateOnly? b)
        => a is null ? b : b is null ? a : (a < b ? a : b);

    /// <summary>
    /// The single place where Status, TrialDaysLeft and Info are derived from state. It is
    /// idempotent, so callers invoke it freely before reading Status.
    /// </summary>
    private static void Evaluate()
    {
        // Snapshot used at the end so Changed fires only when one of the three values actually
        // differs.
        var before = (Status, Info, TrialDaysLeft);
        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);

        // The stored token is re-verified on every evaluation rather than trusted from the last
        // run. A token that no longer verifies simply yields no Info.
        Info = state.Token is null ? null : Verify(state.Token);
        // A token minted for another machine never reports as licensed here, whatever was cached.
        if (Info is not null && Info.Machine != MachineId) Info = null;

        // LastSeen only moves forward, which records the latest wall-clock time ever observed.
        // Setting the clock back cannot lower it.
        if (now > state.LastSeen) state.LastSeen = now;
        // Worked example: trial start day 0, LastSeen on day 10, clock set back to day 2.
        // latestDay is 10, so elapsed is 10 and 20 days are left instead of 28.
        var latestDay = Math.Max(today.DayNumber, DateOnly.FromDateTime(state.LastSeen).DayNumber);
        var elapsed = latestDay - (state.TrialStart ?? today).DayNumber;
        // The clamp keeps the value within 0 to 30. A trial start in the future gives a negative
        // elapsed and shows 30, and any elapsed of 30 or more gives 0.
        TrialDaysLeft = Math.Clamp(TrialDays - elapsed, 0, TrialDays);

        // Uses a strict comparison, so a token is still Licensed on its expiry day and becomes
        // Expired the day after. A token without an expiry never expires.
        if (Info is not null)
            Status = Info.Expires is { } ex && latestDay > ex.DayNumber ? LicenseStatus.Expired : LicenseStatus.Licensed;
        else
            Status = TrialDaysLeft > 0 ? LicenseStatus.Trial : LicenseStatus.Blocked;

        if (before != (Status, Info, TrialDaysLeft)) Changed?.Invoke();
    }

    /// <summary>
    /// Returns null when the SN-gated connection is allowed; otherwise it returns the text to show.
    /// It re-evaluates first so a trial day or expiry that passed during the session takes effect.
    /// </summary>
    public static string? Blocked()
    {
        Evaluate();
        return Status switch
        {
            LicenseStatus.Licensed or LicenseStatus.Trial => null,
            LicenseStatus.Expired => L.T("ไลเซนส์หมดอายุ — ต่ออายุ SN เพื่อเชื่อมต่อ Odoo ต่อ"),
            _ => L.T("หมดช่วงทดลองใช้ 30 วันแล้ว — ใส่ SN เพื่อเชื่อมต่อ Odoo ต่อ"),
        };
    }

    /// <summary>
    /// Reads the current Status without calling Evaluate, so it reflects the last evaluation.
    /// </summary>
    public static string Summary => Status switch
    {
        LicenseStatus.Licensed => L.F("เปิดใช้งานแล้ว — {0}", Info!.Licensee),
        LicenseStatus.Trial => L.F("ทดลองใช้ — เหลือ {0} วัน", TrialDaysLeft),
        LicenseStatus.Expired => L.T("ไลเซนส์หมดอายุ — ต่ออายุเพื่อใช้งานต่อ"),
        _ => L.T("หมดช่วงทดลองใช้ — ใส่ SN เพื่อใช้งานต่อ"),
    };

    /// <summary>People retype SNs — accept any case, spaces, or without the dashes.</summary>
    public static string? NormalizeSn(string input)
    {
        // Uppercasing first means lowercase input matches the uppercase Alphabet. Only spaces,
        // dashes, tabs and line breaks are stripped, and any other stray character fails the
        // Alphabet test below.
        var raw = new string(input.ToUpperInvariant().Where(c => c is not (' ' or '-' or '\t' or '\n' or '\r')).ToArray());
        // The RD prefix is removed only when the cleaned text is exactly 22 characters. A bare
        // 20-character body is taken as is.
        if (raw.StartsWith(SnPrefix, StringComparison.Ordinal) && raw.Length == SnPrefix.Length + 20)
            raw = raw[SnPrefix.Length..];
        if (raw.Length != 20 || raw.Any(c => !Alphabet.Contains(c))) return null;

        int sum = 0;
        // Weighted checksum over the first 19 characters, using weights 1 to 19 and the Alphabet
        // index of each character. For example, a 3 followed by eighteen 2s gives sum 1*1 = 1.
        for (int i = 0; i < 19; i++) sum += (i + 1) * Alphabet.IndexOf(raw[i]);
        // Continuing the example, sum 1 gives check character Alphabet[1], which is 3. Twenty 2s
        // give sum 0 and check character 2, so they normalize to RD-22222-22222-22222-22222.
        if (Alphabet[sum % 32] != raw[19]) return null;
        // The canonical dashed form is what ActivateAsync sends and what Accept compares against
        // the token's sn.
        return $"{SnPrefix}-{raw[..5]}-{raw[5..10]}-{raw[10..15]}-{raw[15..]}";
    }

    private static string ComputeMachineId()
    {
        // Prefer the machine's MachineGuid; without one, fall back to a GUID the app keeps itself.
        string? guid = null;
        try
        {
            // The 64-bit view reads the same key whether the process runs as 32- or 64-bit.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypt = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = (crypt?.GetValue("MachineGuid") as string)?.Trim();
        }
        catch (Exception e) { Log.Error("machine guid", e); }

        if (string.IsNullOrEmpty(guid))
        {
            // The fallback GUID is created once in HKCU and reused afterwards, which keeps the id
            // stable across runs for this user.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            guid = key.GetValue("Machine") as string;
            if (guid is null) { guid = Guid.NewGuid().ToString(); key.SetValue("Machine", guid); }
        }

        // Hashing with a fixed prefix means the raw GUID itself is never sent to the server.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("GarnoTra.ReportDesigner|" + guid));
        var sb = new StringBuilder();
        for (int i = 0; i < 16; i++)
        {
            int v = 0, bits = i * 5;
            // Takes 5 bits per character, most significant first, from the first 80 bits of the
            // hash. For i = 3, bits 15 to 19 are the last bit of byte 1 and the top four bits of
            // byte 2.
            for (int b = 0; b < 5; b++) v = (v << 1) | ((hash[(bits + b) / 8] >> (7 - (bits + b) % 8)) & 1);
            // Inserts a dash before characters 4, 8 and 12, giving four groups of four.
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(Alphabet[v]);
        }
        return sb.ToString();
    }

    // ── token ──────────────────────────────────────────────

    private static LicenseInfo? Verify(string token)
    {
        try
        {
            // A token has the form payload.signature, and both parts are base64url-encoded.
            token = token.Trim();
            int dot = token.IndexOf('.');
            // Returns null when there is no dot or the payload part is empty.
            if (dot <= 0) return null;
            byte[] payload = FromBase64Url(token[..dot]);
            byte[] sig = FromBase64Url(token[(dot + 1)..]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKey);
            // The signature must be the raw fixed-width r||s form, not DER. For P-256 that is 64
            // bytes.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            // The JSON is parsed only after the signature passes. A missing property throws
            // KeyNotFoundException and a wrong value kind throws InvalidOperationException, and
            // both are caught below as an invalid token.
            if (r.GetProperty("v").GetInt32() != 1 || r.GetProperty("product").GetString() != Product)
                return null;
            // A missing or non-string expires, such as JSON null, means no expiry. A malformed
            // date throws FormatException and rejects the whole token.
            DateOnly? expires = r.TryGetProperty("expires", out var ex) && ex.ValueKind == JsonValueKind.String
                ? DateOnly.ParseExact(ex.GetString()!, "yyyy-MM-dd")
                : null;
            return new LicenseInfo(
                r.GetProperty("sn").GetString()!,
                r.GetProperty("machine").GetString()!,
                r.TryGetProperty("licensee", out var l) ? l.GetString() ?? "" : "",
                r.GetProperty("seats").GetInt32(),
                expires);
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or KeyNotFoundException or InvalidOperationException)
        {
            // Tampered, truncated or a bad pem: treat as unlicensed, never crash the app.
            return null;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. A 6-character string gets two = signs and an
        // 8-character one gets none, while a 5-character string stays invalid and throws
        // FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ── server calls ───────────────────────────────────────

    private static async Task<JsonElement> PostAsync(string endpoint, object body)
    {
        // The HTTP status is not checked, so a JSON error body from the server is still read and
        // passed to ServerMessage. A non-JSON body throws JsonException.
        using var response = await http.PostAsJsonAsync(Server + "/api/software/v1/" + endpoint, body);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Cloning is required because the JsonDocument is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    private static string ServerMessage(JsonElement r)
        => (L.English && r.TryGetProperty("message_en", out var en) && en.ValueKind == JsonValueKind.String
            && (en.GetString() is { Length: > 0 } m) ? m : null)
           ?? (r.TryGetProperty("message_th", out var th) && th.GetString() is { Length: > 0 } t
            ? t
            : L.F("เปิดใช้งานไม่สำเร็จ ({0})", r.TryGetProperty("error", out var e) ? e.GetString() : "?"));

    private static string Offline => L.T("ติดต่อ garnotra.co.th ไม่ได้ — ตรวจสอบอินเทอร์เน็ต หรือใช้การเปิดใช้งานแบบออฟไลน์");

    public static async Task<Outcome> ActivateAsync(string input)
    {
        // Invalid input is rejected locally, without a network call.
        var sn = NormalizeSn(input);
        if (sn is null) return new(false, L.T("SN ไม่ถูกต้อง — ตรวจตัวอักษรอีกครั้ง (รูปแบบ DB-XXXXX-XXXXX-XXXXX-XXXXX)"));
        try
        {
            var r = await PostAsync("activate", new
            {
                product = Product,
                sn,
                machine = MachineId,
                name = Environment.MachineName,
                version = AppVersion,
                os = Environment.OSVersion.VersionString,
            });
            // A missing ok counts as a failure, the same as ok being false.
            if (!r.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return new(false, ServerMessage(r));
            // The normalized SN is passed so that Accept also rejects a token the server issued
            // for a different SN.
            return Accept(r.GetProperty("token").GetString() ?? "", sn);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info("activate: " + e.Message);
            // Network errors, timeouts and unparseable replies all map to the offline message and
            // leave the stored state untouched.
            return new(false, Offline);
        }
    }

    public static Outcome ImportFile(string path)
    {
        string token;
        try { token = File.ReadAllText(path).Trim(); }
        catch (Exception e) { return new(false, L.F("เปิดไฟล์ไม่ได้\n{0}", e.Message)); }
        // Passing null skips the SN match, so any verified token for this machine is accepted.
        return Accept(token, null);
    }

    private static Outcome Accept(string token, string? sn)
    {
        // Single entry point for installing a token: verify, check the machine, check the SN, and
        // only then store it.
        var info = Verify(token);
        if (info is null) return new(false, L.T("ไฟล์หรือข้อมูลไลเซนส์ไม่ถูกต้อง"));
        if (info.Machine != MachineId)
            return new(false, L.F("ไลเซนส์นี้ออกให้เครื่องอื่น (รหัสเครื่อง {0}) — รหัสเครื่องนี้คือ {1}", info.Machine, MachineId));
        // A token issued for a different SN than the one entered is rejected.
        if (sn is not null && info.Sn != sn)
            return new(false, L.T("ไฟล์หรือข้อมูลไลเซนส์ไม่ถูกต้อง"));

        // LastCheck is reset here so BackgroundAsync does not recheck a freshly installed token
        // for another 7 days.
        state.Token = token;
        state.LastCheck = DateTime.Now;
        Evaluate();
        Save();
        Log.Info("activated " + Mask(info.Sn));
        return new(true, L.F("เปิดใช้งานแล้ว — ขอบคุณที่ใช้ {0}", "GarnoTra Report Designer"));
    }

    public static async Task<Outcome> DeactivateAsync()
    {
        // Nothing to release, so the call reports success with an empty message.
        if (Info is null || state.Token is null) return new(true, "");
        try
        {
            var r = await PostAsync("deactivate", new { product = Product, sn = Info.Sn, machine = MachineId, token = state.Token });
            // The server reporting not_activated also counts as success, so the local token is
            // cleared even when the server no longer holds this activation.
            if (!((r.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                  || (r.TryGetProperty("error", out var err) && err.GetString() == "not_activated")))
                return new(false, ServerMessage(r));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info("deactivate: " + e.Message);
            // The token is kept when the server cannot be reached, so an offline deactivate
            // changes nothing locally.
            return new(false, Offline);
        }

        // The SN is read before the token is cleared, because Evaluate then sets Info to null.
        Log.Info("deactivated " + Mask(Info.Sn));
        state.Token = null;
        Evaluate();
        Save();
        return new(true, L.T("ยกเลิกการใช้งานบนเครื่องนี้แล้ว — นำ SN ไปเปิดใช้งานบนเครื่องอื่นได้"));
    }

    /// <summary>
    /// Text of 8 characters or fewer is returned whole. Otherwise it keeps the first 8 and last 5,
    /// so RD-22222-22222-22222-22222 becomes RD-22222…22222.
    /// </summary>
    public static string Mask(string sn) => sn.Length <= 8 ? sn : sn[..8] + "…" + sn[^5..];

    // ── background checks ──────────────────────────────────

    public static async Task BackgroundAsync(Action<string, string, Action?> notify, Action openLicense)
    {
        // Registers the trial with the server once per install. The flag is set only on a
        // successful reply, so failures are retried on the next run.
        if (Info is null && !state.TrialRegistered)
        {
            try
            {
                var r = await PostAsync("trial", new { product = Product, machine = MachineId, version = AppVersion });
                if (r.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                    && r.TryGetProperty("started", out var s)
                    && DateOnly.TryParseExact(s.GetString(), "yyyy-MM-dd", out var started))
                {
                    // The server date can only move the trial start earlier, never later, because
                    // Earliest keeps the older of the two.
                    state.TrialStart = Earliest(state.TrialStart, started);
                    WriteRegistryTrialStart(state.TrialStart!.Value);
                    state.TrialRegistered = true;
                    Evaluate(); Save();
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }
        }

        // An expired licence is rechecked on every run so a renewed token is picked up promptly.
        // Otherwise rechecks happen at most weekly, and a zero LastCheck forces one.
        if (Info is not null && (Status == LicenseStatus.Expired || DateTime.Now - state.LastCheck > TimeSpan.FromDays(7)))
            await CheckAsync(notify, openLicense);

        var today = DateOnly.FromDateTime(DateTime.Now);
        // The reminder is shown at most once per calendar day: while expired or blocked, or in the
        // last 7 trial days. It runs after the trial registration and recheck above, so it sees
        // their result.
        if (state.LastReminder != today && (Status is LicenseStatus.Expired or LicenseStatus.Blocked || (Status == LicenseStatus.Trial && TrialDaysLeft <= 7)))
        {
            // The date is saved before notify so that a failure inside the callback does not cause
            // a repeat reminder the same day.
            state.LastReminder = today; Save();
            notify(Summary, L.T("ใส่ SN / ซื้อไลเซนส์"), openLicense);
        }

        // Throttled to once every 3 hours using LastUpdateCheck, which is updated only when the
        // server answers.
        if (DateTime.Now - state.LastUpdateCheck > TimeSpan.FromHours(3)) await CheckForUpdateAsync();
    }

    /// <summary>
    /// Rechecks a licensed install with the server. A new token in the answer is verified and
    /// stored as activation does; a refusal drops the token and tells the user; offline changes
    /// nothing.
    /// </summary>
    private static async Task CheckAsync(Action<string, string, Action?> notify, Action openLicense)
    {
        if (Info is null || state.Token is null) return;
        try
        {
            var r = await PostAsync("check", new { product = Product, sn = Info.Sn, machine = MachineId, token = state.Token });
            if (r.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // A fresh token goes through Accept, which re-verifies it and updates LastCheck.
                // If Accept rejects it, nothing changes and the next background run checks again.
                if (r.TryGetProperty("token", out var t) && t.GetString() is { Length: > 0 } fresh && fresh != state.Token)
                    Accept(fresh, Info.Sn);
                else { state.LastCheck = DateTime.Now; Evaluate(); Save(); }
                return;
            }
            // A reply without ok true is a refusal. The message is taken before the token is
            // cleared, because Info becomes null after Evaluate.
            var message = ServerMessage(r);
            Log.Info("check refused " + Mask(Info.Sn));
            state.Token = null;
            Evaluate();
            Save();
            notify(L.F("ไลเซนส์ใช้งานไม่ได้แล้ว: {0}", message), L.T("ดูรายละเอียด"), openLicense);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Log.Info("check: " + e.Message);
        }
    }

    /// <summary>Asks the server for the latest release now. <see cref="Newer"/> is set only
    /// on a strictly higher version; returns null when the server cannot be reached.</summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var r = await PostAsync("latest", new { product = Product, version = AppVersion });
            // Stamped as soon as the server answers, even when the reply carries no usable
            // version.
            state.LastUpdateCheck = DateTime.Now;
            Save();
            if (r.TryGetProperty("version", out var v) && v.GetString() is { } ver
                && Version.TryParse(ver, out var latest) && Version.TryParse(AppVersion, out var cur) && latest > cur)
            {
                static string S(JsonElement e, string k) => e.TryGetProperty(k, out var x) ? x.GetString() ?? "" : "";
                // A missing or non-integer size is reported as 0.
                var size = r.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0;
                Newer = new UpdateInfo(ver, S(r, "url"), size, S(r, "notes"));
                Changed?.Invoke();
            }
            // A Newer set by an earlier check is not cleared here and is returned again.
            return Newer;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Opens a URL in the default browser.</summary>
    public static void OpenUrl(string url)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    // ── persistence ────────────────────────────────────────

    private static void Save()
    {
        try
        {
            // Write failures are only logged, so the in-memory state stays in effect for the
            // session but is lost on restart.
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath, JsonSerializer.Serialize(state));
        }
        catch (Exception e) { Log.Error("license state not saved", e); }
    }

    private static DateOnly? ReadRegistryTrialStart()
    {
        // Returns null when isolated, when the key is absent, or when the value is not a
        // yyyy-MM-dd string.
        if (!useRegistry) return null;
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        return key?.GetValue("TrialStart") is string s && DateOnly.TryParseExact(s, "yyyy-MM-dd", out var d) ? d : null;
    }

    private static void WriteRegistryTrialStart(DateOnly date)
    {
        if (!useRegistry) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            key.SetValue("TrialStart", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) { Log.Error("trial start not stored", e); }
    }

    /// <summary>
    /// Serialized as-is to license.json. LastSeen is the highest wall-clock time Evaluate has seen,
    /// and LastReminder is a calendar day.
    /// </summary>
    private sealed class State
    {
        public string? Token { get; set; }
        public DateOnly? TrialStart { get; set; }
        public bool TrialRegistered { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime LastCheck { get; set; }
        public DateTime LastUpdateCheck { get; set; }
        public DateOnly? LastReminder { get; set; }
    }

    // Pretend the trial started `daysAgo` — lets the harness reach any trial day
    // without waiting, and never writes the registry.
    internal static void SimulateTrial(int daysAgo)
    {
        // Clearing the token makes Evaluate fall back to trial rules. Resetting LastSeen drops any
        // later time recorded before, so the chosen day is the one computed. Nothing is saved.
        state.Token = null;
        state.TrialStart = DateOnly.FromDateTime(DateTime.Now).AddDays(-daysAgo);
        state.LastSeen = DateTime.Now;
        Evaluate();
    }
    /// <summary>
    /// Passes a null SN, so like ImportFile it skips the SN match.
    /// </summary>
    internal static Outcome TestAccept(string token) => Accept(token, null);
    /// <summary>Runs the licence check, collecting notification texts in <paramref name="notes"/>.</summary>
    internal static Task TestCheckAsync(List<string> notes) => CheckAsync((t, _, _) => notes.Add(t), () => { });
    internal static string? TestToken => state.Token;
}
