/*
 * Talks to an Odoo server over JSON-RPC, posting every call to the relative "jsonrpc" endpoint
 * through CallAsync, which turns transport, HTTP and server errors into UserException or
 * OdooException. ConnectAsync must run first: it checks the server version, stores the uid, reads
 * the user's language into the shared context and records whether the garnotra_report module is
 * installed. ExecuteAsync wraps "execute_kw" with the database, uid and password on every call, so
 * no session is kept. The remaining methods call that wrapper with standard Odoo models or with
 * the module's design and patch models, most guarded by NeedModule, and map the JSON replies into
 * model records.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalroRio.Model;

namespace GalroRio.Data;

/// <summary>
/// Owns its HttpClient, so each instance must be disposed once it is no longer used.
/// </summary>
internal sealed class OdooClient : IDisposable
{
    private readonly HttpClient http;
    private readonly string db;
    /// <summary>
    /// Sent in clear with every execute_kw call, because calls authenticate by uid and password
    /// rather than by a session cookie.
    /// </summary>
    private readonly string password;
    /// <summary>
    /// Stays 0 until ConnectAsync succeeds; ExecuteAsync sends whatever value it holds.
    /// </summary>
    private int uid;
    /// <summary>
    /// Incremented with Interlocked so concurrent calls still get distinct JSON-RPC ids.
    /// </summary>
    private int callId;
    /// <summary>
    /// Empty until ConnectAsync reads the user's language. ExecuteAsync attaches a deep clone to
    /// each call, because a JsonNode can belong to only one parent and reusing this instance would
    /// throw.
    /// </summary>
    private JsonObject context = [];

    /// <summary>
    /// Only execute_kw methods named here, plus every "common" call, are resent after a dropped
    /// connection; anything else, such as save or write methods, is never retried.
    /// </summary>
    private static readonly HashSet<string> ReadMethods =
    [
        "read", "search_read", "search_count", "name_search", "fields_get", "designer_info",
        "preview", "preview_analysis", "analysis_result", "sample_values", "company_templates",
        "export_xlsx", "standard_reports", "report_templates", "outline", "get_operations",
    ];

    /// <summary>
    /// Model that receives the standard-report calls for templates, outlines, operations and patch
    /// previews.
    /// </summary>
    private const string Patch = "garnotra.report.patch";

    public OdooConnection Connection { get; }
    public string ServerVersion { get; private set; } = "";
    public string UserName { get; private set; } = "";
    /// <summary>
    /// 0 when the server reports no integer major version; ConnectAsync then skips the
    /// minimum-version check.
    /// </summary>
    public int Major { get; private set; }
    /// <summary>
    /// null means the module is not installed and NeedModule will throw; "?" means it is installed
    /// but reported no latest_version.
    /// </summary>
    public string? ModuleVersion { get; private set; }

    public OdooClient(OdooConnection connection, string password)
    {
        Connection = connection;
        db = connection.Database;
        this.password = password;
        // A short idle timeout drops pooled sockets sooner, so fewer requests reuse a connection
        // the server has already closed.
        var handler = new SocketsHttpHandler { PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5) };
        // A request running past three minutes fails with TaskCanceledException while ct is not
        // cancelled, which CallAsync reports as a timeout.
        http = new HttpClient(handler)
        {
            BaseAddress = new Uri(NormalizeUrl(connection.Url)),
            Timeout = TimeSpan.FromMinutes(3),
        };
        // Identifies the program and its version to the server.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GalroRio/" + App.Version);
    }

    public static string NormalizeUrl(string url)
    {
        url = url.Trim();
        if (!url.Contains("://"))
            url = "https://" + url;
        return url.TrimEnd('/') + "/";
    }

    public void Dispose() => http.Dispose();

    // ---------- การเชื่อมต่อ ----------

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // "version" needs no login, so an unsupported server is rejected before any credentials
        // are sent.
        var version = await CallAsync("common", "version", [], ct);
        ServerVersion = version?["server_version"]?.GetValue<string>() ?? "";
        // With server_version_info [17, 0, 0, "final", 0], Major becomes 17. A non-integer first
        // element yields 0.
        Major = version?["server_version_info"]?[0] is JsonValue first && first.TryGetValue<int>(out var major) ? major : 0;
        if (Major > 0 && Major < 17)
            throw new UserException(L.F("Odoo {0} เก่าเกินไป: โปรแกรมรองรับ Odoo 17 ขึ้นไป", ServerVersion));

        // authenticate returns the uid, or false on failure; false fails TryGetValue<int>, so both
        // a failed login and uid 0 raise the same message.
        if (await CallAsync("common", "authenticate", [db, Connection.Login, password, new JsonObject()], ct)
                is not JsonValue { } id || !id.TryGetValue<int>(out uid) || uid == 0)
            throw new UserException(L.T("เข้าสู่ระบบไม่ได้: ชื่อผู้ใช้ รหัสผ่าน / API key หรือชื่อฐานข้อมูลไม่ถูกต้อง"));

        // Reads the logged-in user's name and language. The name falls back to the login when
        // missing.
        var user = await ExecuteAsync("res.users", "read", [new JsonArray((JsonNode)uid)], new JsonObject
        {
            ["fields"] = new JsonArray("name", "lang"),
        }, ct) as JsonArray;
        UserName = user?[0]?["name"]?.GetValue<string>() ?? Connection.Login;
        // Later calls carry this language in their context; no language leaves the context empty.
        context = user?[0]?["lang"] is JsonValue l && l.TryGetValue<string>(out var lang)
            ? new JsonObject { ["lang"] = lang }
            : [];

        // ตรวจว่าติดตั้งโมดูลไว้หรือยัง: ไม่ได้ติดตั้ง คือ null
        var modules = await ExecuteAsync("ir.module.module", "search_read", [
            new JsonArray(new JsonArray("name", "=", "garnotra_report"), new JsonArray("state", "=", "installed")),
        ], new JsonObject { ["fields"] = new JsonArray("latest_version") }, ct) as JsonArray;
        // Filtering on state "installed" gives an empty result, and so null, when the module
        // exists but is not installed.
        ModuleVersion = modules is { Count: > 0 } ? modules[0]?["latest_version"]?.GetValue<string>() ?? "?" : null;
    }

    /// <summary>รายชื่อฐานข้อมูลบนเซิร์ฟเวอร์ — ไม่บังคับ: ปิด listdb ไว้ก็ว่าง และพิมพ์ชื่อเองได้</summary>
    public static async Task<List<string>> DatabasesAsync(string url, CancellationToken ct = default)
    {
        // A fresh short-lived client with a 20 s timeout is used, because this runs before any
        // OdooClient exists. Network, timeout or parse failures yield an empty list so the user
        // can type the database name instead.
        using var http = new HttpClient { BaseAddress = new Uri(NormalizeUrl(url)), Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            var r = await (await http.PostAsJsonAsync("web/database/list", new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "call", ["params"] = new JsonObject() }, ct)).Content
                .ReadFromJsonAsync<JsonObject>(ct);
            // A reply without a "result" array, such as an error object, also gives an empty list.
            return r?["result"] is JsonArray a ? [.. a.Select(n => n!.GetValue<string>())] : [];
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
            || ex is TaskCanceledException && !ct.IsCancellationRequested) { return []; }
    }

    /// <summary>
    /// Every request passes through here; the method returns the "result" node, which may be null,
    /// or throws.
    /// </summary>
    private async Task<JsonNode?> CallAsync(string service, string method, JsonArray args, CancellationToken ct)
    {
        // The id is only a counter; the reply is read from this same HTTP response, not matched by
        // id.
        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = "call",
            ["id"] = Interlocked.Increment(ref callId),
            ["params"] = new JsonObject { ["service"] = service, ["method"] = method, ["args"] = args },
        };
        HttpResponseMessage res;
        try
        {
            // When the socket fails mid-request and the call is read-only, it is sent once more. A
            // second failure, or any failure on a write, becomes a UserException.
            res = await http.PostAsJsonAsync("jsonrpc", request, ct);
        }
        catch (HttpRequestException ex) when (ex.InnerException is HttpIOException && ReadOnly(service, args))
        {
            // Odoo ตัดการเชื่อมต่อที่ถูกทิ้งไว้นาน — อ่านอย่างเดียวปลอดภัย ลองใหม่ได้
            try { res = await http.PostAsJsonAsync("jsonrpc", request, ct); }
            catch (HttpRequestException ex2) { throw new UserException(L.F("ติดต่อ Odoo ที่ {0} ไม่ได้: {1}", http.BaseAddress!, ex2.Message), ex2); }
        }
        catch (HttpRequestException ex) { throw new UserException(L.F("ติดต่อ Odoo ที่ {0} ไม่ได้: {1}", http.BaseAddress!, ex.Message), ex); }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        { throw new UserException(L.T("Odoo ไม่ตอบภายในเวลาที่กำหนด"), ex); }

        // A non-success HTTP status usually means the URL does not point at Odoo's RPC endpoint,
        // so the message asks the user to check it.
        if (!res.IsSuccessStatusCode)
            throw new UserException(L.F("Odoo ตอบกลับ HTTP {0} ({1}) — ตรวจ URL ของ Odoo", (int)res.StatusCode, res.ReasonPhrase!));
        JsonObject? response;
        try
        { response = await res.Content.ReadFromJsonAsync<JsonObject>(ct); }
        catch (JsonException ex) { throw new UserException(L.T("สิ่งที่ได้กลับมาไม่ใช่ Odoo — ตรวจ URL ของ Odoo"), ex); }
        // Odoo sends errors inside a 200 response, so the body is inspected. data.message is
        // preferred over the generic error.message, and data.name carries the exception class.
        if (response?["error"] is JsonObject error)
        {
            var data = error["data"] as JsonObject;
            var message = data?["message"]?.GetValue<string>() ?? error["message"]?.GetValue<string>() ?? "Odoo error";
            var ename = data?["name"]?.GetValue<string>() ?? "";
            // Access errors keep Odoo's text but gain a permission prefix.
            if (ename.EndsWith("AccessDenied") || ename.EndsWith("AccessError"))
                message = L.F("ไม่มีสิทธิ์: {0}", message);
            throw new OdooException(message.Trim(), ename, data?["debug"]?.GetValue<string>());
        }
        // A reply with neither "error" nor "result" returns null, which callers treat as empty.
        return response?["result"];
    }

    /// <summary>ตอบกลับไม่ถึง — ลองใหม่เองได้เฉพาะคำสั่งอ่าน</summary>
    private static bool ReadOnly(string service, JsonArray args) => service == "common" ||
        (args.Count > 4 && args[4] is JsonValue { } v && v.TryGetValue<string>(out var m) && ReadMethods.Contains(m));

    /// <summary>
    /// Arguments follow execute_kw's order [db, uid, password, model, method, args, kwargs];
    /// ReadOnly depends on the method name sitting at index 4.
    /// </summary>
    public Task<JsonNode?> ExecuteAsync(string model, string method, JsonArray args, JsonObject? kwargs = null, CancellationToken ct = default)
    {
        // A context the caller supplies is kept as is; only when none is given is the user's
        // language context cloned in.
        kwargs ??= [];
        if (!kwargs.ContainsKey("context"))
            kwargs["context"] = context.DeepClone();
        return CallAsync("object", "execute_kw", [db, uid, password, model, method, args, kwargs], ct);
    }

    /// <summary>
    /// Guards calls to the module's models, failing early with a readable message instead of an
    /// Odoo error about an unknown model.
    /// </summary>
    private void NeedModule()
    {
        if (ModuleVersion is null)
            throw new UserException(L.T("Odoo นี้ยังไม่ได้ติดตั้งโมดูล garnotra_report — ติดตั้งโมดูลก่อน จึงจะดูตัวอย่างและเผยแพร่รายงานได้"));
    }

    // ---------- อ่านจาก Odoo ----------

    public async Task<List<OdooModel>> ModelsAsync(CancellationToken ct = default)
    {
        // Skips transient wizard models and sorts by technical model name.
        var rows = await ExecuteAsync("ir.model", "search_read", [
            new JsonArray(new JsonArray("transient", "=", false)),
        ], new JsonObject { ["fields"] = new JsonArray("model", "name"), ["order"] = "model" }, ct) as JsonArray;
        return rows is null ? [] : [.. rows.Select(r => new OdooModel(r!["model"]!.GetValue<string>(), r["name"]!.GetValue<string>()))];
    }

    public async Task<List<OdooField>> FieldsAsync(string model, CancellationToken ct = default)
    {
        // Results are cached per model for the life of this client, and a cache hit returns the
        // same list instance.
        if (fieldsCache.TryGetValue(model, out var cached))
            return cached;
        var result = await ExecuteAsync(model, "fields_get", [], new JsonObject
        {
            ["attributes"] = new JsonArray("string", "type", "relation", "store"),
        }, ct);
        var fields = new List<OdooField>();
        // Missing attributes fall back: label to the field name, type to "char", store to true.
        // relation stays null unless it is a string.
        if (result is JsonObject map)
            foreach (var (name, node) in map)
                if (node is JsonObject f)
                    fields.Add(new OdooField(
                        name,
                        f["string"]?.GetValue<string>() ?? name,
                        f["type"]?.GetValue<string>() ?? "char",
                        f["relation"] is JsonValue { } r && r.TryGetValue<string>(out var rel) ? rel : null,
                        f["store"]?.GetValue<bool>() ?? true));
        // Sorted by the label shown to the user, in the current culture.
        fields.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.CurrentCulture));
        fieldsCache[model] = fields;
        return fields;
    }
    private readonly Dictionary<string, List<OdooField>> fieldsCache = [];

    /// <summary>ค้นเรคคอร์ดหรือเอกสาร — แสดงเลขที่ที่คนเห็น แทน id ตัวเลข</summary>
    public async Task<List<OdooRecord>> RecordsAsync(string model, string search = "", int limit = 30,
        JsonArray? domain = null, CancellationToken ct = default)
    {
        // With a domain, the newest matching records are listed by display_name and search is
        // ignored. Without one, Odoo's name_search matches the typed text.
        if (domain is not null)
        {
            // The domain is cloned because adding it to the argument array would otherwise give
            // the caller's node a parent.
            var rows = await ExecuteAsync(model, "search_read", [domain.DeepClone()],
                new JsonObject { ["fields"] = new JsonArray("display_name"), ["limit"] = limit, ["order"] = "id desc" }, ct)
                as JsonArray;
            return rows is null ? [] : [.. rows.Select(r => new OdooRecord(r!["id"]!.GetValue<int>(), r["display_name"]?.GetValue<string>() ?? ""))];
        }
        var result = await ExecuteAsync(model, "name_search", [],
            new JsonObject { ["name"] = search, ["limit"] = limit }, ct) as JsonArray;
        // name_search returns [id, name] pairs, so positions 0 and 1 are read.
        return result is null ? [] : [.. result.Select(r => new OdooRecord(r![0]!.GetValue<int>(), r[1]?.GetValue<string>() ?? ""))];
    }

    /// <summary>
    /// Only account.move gets a domain, which hides plain journal entries; every other model
    /// returns null and RecordsAsync falls back to name_search.
    /// </summary>
    public static JsonArray? PrintableDomain(string model) =>
        model == "account.move" ? [new JsonArray("move_type", "!=", "entry")] : null;

    public async Task<JsonObject?> InfoAsync(CancellationToken ct = default)
    {
        NeedModule();
        return await ExecuteAsync("garnotra.report.design", "designer_info", [], null, ct) as JsonObject;
    }

    /// <summary>
    /// The server returns the PDF as base64. A null result decodes from the empty string to an
    /// empty array rather than throwing.
    /// </summary>
    public async Task<byte[]> PreviewAsync(ReportDesign design, IEnumerable<int> recordIds, CancellationToken ct = default)
    {
        NeedModule();
        var pdf = await ExecuteAsync("garnotra.report.design", "preview", [
            design.ToJson(), design.Model, new JsonArray(recordIds.Select(i => (JsonNode)i).ToArray()),
        ], null, ct);
        return Convert.FromBase64String(pdf?.GetValue<string>() ?? "");
    }

    /// <summary>ตัวอย่างจากเงื่อนไข — ไม่ต้องเลือกเอกสาร ระบบเลือกเองตามเงื่อนไข</summary>
    public async Task<byte[]> PreviewAnalysisAsync(ReportDesign design, JsonObject conditions, CancellationToken ct = default)
    {
        NeedModule();
        var pdf = await ExecuteAsync("garnotra.report.design", "preview_analysis", [
            design.ToJson(), conditions.DeepClone(),
        ], null, ct);
        return Convert.FromBase64String(pdf?.GetValue<string>() ?? "");
    }

    public async Task<JsonObject?> SampleValuesAsync(ReportDesign design, int? recordId, CancellationToken ct = default)
    {
        NeedModule();
        // A missing record id is sent as false, the value Odoo uses for "no record".
        return await ExecuteAsync("garnotra.report.design", "sample_values", [
            design.ToJson(), design.Model, recordId.HasValue ? (JsonNode)recordId.Value : false,
        ], null, ct) as JsonObject;
    }

    public async Task<JsonObject?> AnalysisResultAsync(ReportDesign design, JsonObject conditions, CancellationToken ct = default)
    {
        NeedModule();
        return await ExecuteAsync("garnotra.report.design", "analysis_result", [
            design.ToJson(), conditions.DeepClone(),
        ], null, ct) as JsonObject;
    }

    public async Task<byte[]> ExportXlsxAsync(ReportDesign design, JsonObject conditions, CancellationToken ct = default)
    {
        NeedModule();
        var file = await ExecuteAsync("garnotra.report.design", "export_xlsx", [
            design.ToJson(), conditions.DeepClone(),
        ], null, ct);
        return Convert.FromBase64String(file?.GetValue<string>() ?? "");
    }

    // ---------- แบบรายงาน ----------

    public async Task<int> SaveDesignAsync(int? id, ReportDesign design, bool publish = true, CancellationToken ct = default)
    {
        NeedModule();
        // false as the id creates a new design, and an integer updates that one. The reply is an
        // object whose "id" is returned.
        var result = await ExecuteAsync("garnotra.report.design", "save_design", [
            id.HasValue ? (JsonNode)id.Value : false, design.Name, design.Model, design.ToJson(), publish,
        ], null, ct);
        // Unlike SaveTemplateAsync, the id is read from an "id" key in the reply.
        return result?["id"]?.GetValue<int>() ?? throw new UserException(L.T("Odoo ไม่ได้ส่งเลขที่ของแบบรายงานกลับมา"));
    }

    /// <summary>template ขององค์กร — ออกแบบครั้งเดียว แบบอื่นเรียกใช้ และแก้ตามได้</summary>
    public async Task<List<(int Id, string Name, string Model, string Design, string User)>> CompanyTemplatesAsync(CancellationToken ct = default)
    {
        NeedModule();
        var rows = await ExecuteAsync("garnotra.report.design", "company_templates", [], null, ct) as JsonArray ?? [];
        // user is read with ToString, so a non-string value still yields text, and a missing one
        // yields "".
        return [.. rows.Select(r => (r!["id"]!.GetValue<int>(), r["name"]!.GetValue<string>(),
            r["model"]!.GetValue<string>(), r["design"]!.GetValue<string>(), r["user"]?.ToString() ?? ""))];
    }

    public async Task<int> SaveTemplateAsync(int? id, ReportDesign design, CancellationToken ct = default)
    {
        NeedModule();
        var result = await ExecuteAsync("garnotra.report.design", "save_template", [
            id.HasValue ? (JsonNode)id.Value : false, design.Name, design.Model, design.ToJson(),
        ], null, ct);
        // Here the server returns the id as a bare integer, not inside an object.
        return result?.GetValue<int>() ?? throw new UserException(L.T("Odoo ไม่ได้ส่งเลขที่ของแบบรายงานกลับมา"));
    }

    public async Task<List<DesignInfo>> DesignsAsync(CancellationToken ct = default)
    {
        NeedModule();
        // Lists designs that are not templates, most recently written first.
        var rows = await ExecuteAsync("garnotra.report.design", "search_read", [
            new JsonArray(new JsonArray("is_template", "!=", true)),
        ], new JsonObject { ["fields"] = new JsonArray("name", "model", "write_date"), ["order"] = "write_date desc" }, ct) as JsonArray;
        return rows is null ? [] : [.. rows.Select(r => new DesignInfo(r!["id"]!.GetValue<int>(), r["name"]!.GetValue<string>(), r["model"]!.GetValue<string>(), r["write_date"]?.GetValue<string>() ?? ""))];
    }

    /// <summary>
    /// The stored JSON is parsed first; the record's name and model then overwrite whatever the
    /// JSON held.
    /// </summary>
    public async Task<ReportDesign> LoadDesignAsync(int id, CancellationToken ct = default)
    {
        var rows = await ExecuteAsync("garnotra.report.design", "read", [new JsonArray((JsonNode)id)],
            new JsonObject { ["fields"] = new JsonArray("name", "model", "design") }, ct) as JsonArray;
        if (rows is not { Count: > 0 })
            throw new UserException(L.T("ไม่พบแบบรายงานนี้ใน Odoo"));
        var d = ReportDesign.FromJson(rows[0]!["design"]!.GetValue<string>());
        d.Name = rows[0]!["name"]!.GetValue<string>();
        d.Model = rows[0]!["model"]!.GetValue<string>();
        return d;
    }

    /// <summary>
    /// VersionInfo.From turns the raw reply into the list. "versions" is not in ReadMethods, so a
    /// dropped connection is not retried.
    /// </summary>
    public async Task<List<VersionInfo>> DesignVersionsAsync(int id, CancellationToken ct = default) =>
        VersionInfo.From(await ExecuteAsync("garnotra.report.design", "versions", [id], null, ct));

    public async Task<string> VersionDataAsync(int versionId, CancellationToken ct = default)
    {
        var result = await ExecuteAsync("garnotra.report.design", "version_data", [versionId], null, ct);
        return result?.GetValue<string>() ?? "";
    }

    public Task DeleteDesignAsync(int id, CancellationToken ct = default) =>
        ExecuteAsync("garnotra.report.design", "unlink", [new JsonArray((JsonNode)id)], null, ct);

    // ---------- รายงาน standard — แก้หน้าตาจาก QWeb ที่ Odoo ใช้อยู่ ----------

    public async Task<List<StandardReport>> StandardReportsAsync(CancellationToken ct = default)
    {
        NeedModule();
        // Sorted here by model and then by name, whatever order the server uses.
        return await ExecuteAsync(Patch, "standard_reports", [], null, ct) is JsonArray rows
            ? [.. rows.Select(r => new StandardReport(r!["id"]!.GetValue<int>(), r["name"]!.GetValue<string>(),
                r["model"]!.GetValue<string>(), r["report_name"]!.GetValue<string>()))
                .OrderBy(r => r.Model).ThenBy(r => r.Name)]
            : [];
    }

    public async Task<ReportTemplates> ReportTemplatesAsync(int reportId, CancellationToken ct = default)
    {
        // A null reply throws. Each template entry must carry key, depth and changes, or the
        // null-forgiving reads throw.
        var result = await ExecuteAsync(Patch, "report_templates", [reportId], null, ct)
            ?? throw new UserException(L.T("Odoo ไม่ได้ส่งรายการ template กลับมา"));
        var templates = result["templates"] is JsonArray arr
            ? arr.Select(t => new ReportTemplate(t!["key"]!.GetValue<string>(), t["name"]?.GetValue<string>() ?? "",
                t["depth"]!.GetValue<int>(), t["changes"]!.GetValue<int>())).ToList()
            : [];
        // Defaults fill gaps: record variable "o", layout "web.external_layout_standard", and main
        // null unless a string is given.
        return new ReportTemplates(templates,
            result["record_var"]?.GetValue<string>() ?? "o",
            result["layout"]?.GetValue<string>() ?? "web.external_layout_standard",
            result["main"] is JsonValue v && v.TryGetValue<string>(out var m) ? m : null);
    }

    public async Task<List<OutlineNode>> OutlineAsync(string key, JsonArray? operations = null, CancellationToken ct = default)
    {
        // The key is always the first argument; operations are added as a second one only when
        // given, so the server sees either one or two arguments.
        var args = new JsonArray((JsonNode)key);
        if (operations is not null)
            args.Add(operations.DeepClone());
        return await ExecuteAsync(Patch, "outline", args, null, ct) is JsonArray rows
            ? [.. rows.Select(n => new OutlineNode(n!["depth"]!.GetValue<int>(), n["tag"]!.GetValue<string>(),
                n["label"]?.GetValue<string>() ?? "", n["xpath"]!.GetValue<string>(),
                n["attrs"] is JsonObject a ? a.ToDictionary(kv => kv.Key, kv => kv.Value?.GetValue<string>() ?? "") : [],
                n["xml"]?.GetValue<string>() ?? "", n["children"]?.GetValue<int>() ?? 0, n["has_else"]?.GetValue<bool>() ?? false))]
            : [];
    }

    public async Task<List<VersionInfo>> PatchVersionsAsync(string key, CancellationToken ct = default) =>
        VersionInfo.From(await ExecuteAsync(Patch, "versions", [key], null, ct));

    /// <summary>
    /// Returns the reply node itself, not a copy; a non-array reply gives a new empty array.
    /// </summary>
    public async Task<JsonArray> OperationsAsync(string key, CancellationToken ct = default) =>
        await ExecuteAsync(Patch, "get_operations", [key], null, ct) is JsonArray rows
            ? rows : [];

    /// <summary>
    /// Cloned so the caller's array keeps no parent and can be reused after saving.
    /// </summary>
    public Task SaveOperationsAsync(string key, JsonArray operations, CancellationToken ct = default) =>
        ExecuteAsync(Patch, "save_operations", [key, operations.DeepClone()], null, ct);

    public async Task<byte[]> PatchPreviewAsync(int reportId, IEnumerable<int> recordIds, string key,
        JsonArray? operations, CancellationToken ct = default)
    {
        // Null operations are sent as a JSON null in the last position, so the argument count
        // stays at four.
        var pdf = await ExecuteAsync(Patch, "preview", [
            reportId, new JsonArray(recordIds.Select(i => (JsonNode)i).ToArray()), key, operations?.DeepClone(),
        ], null, ct);
        return Convert.FromBase64String(pdf?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// company_id comes back as an [id, name] pair and its id is taken. With no user row or no id,
    /// the value is 1.
    /// </summary>
    public async Task<int> CompanyIdAsync(CancellationToken ct = default) =>
        await ExecuteAsync("res.users", "read", [new JsonArray((JsonNode)uid)],
            new JsonObject { ["fields"] = new JsonArray("company_id") }, ct) is JsonArray { Count: > 0 } u
            ? u[0]?["company_id"]?[0]?.GetValue<int>() ?? 1 : 1;

    /// <summary>
    /// Makes three calls. It first asks which layout fields this company model has, then reads only
    /// those fields so the read names no missing field, and then lists every report.layout.
    /// </summary>
    public async Task<JsonObject> CompanyLayoutAsync(int companyId, CancellationToken ct = default)
    {
        var companyFields = await ExecuteAsync("res.company", "fields_get", [], new JsonObject
        {
            ["attributes"] = new JsonArray("type", "selection"),
        }, ct);
        // Example: if the server's company model has no "font" field, five fields are read and
        // "fonts" in the result is null.
        var existing = CompanyLayoutFields.Where(f => companyFields is JsonObject o && o.ContainsKey(f)).ToArray();
        var rows = await ExecuteAsync("res.company", "read", [new JsonArray((JsonNode)companyId)], new JsonObject
        {
            ["fields"] = new JsonArray(existing.Select(f => (JsonNode)f).ToArray()),
        }, ct);
        // The empty domain matches all layout records.
        var layouts = await ExecuteAsync("report.layout", "search_read", [new JsonArray()], new JsonObject
        {
            ["fields"] = new JsonArray("name", "view_id"),
        }, ct);
        // Every part is cloned so the nodes can sit under this new object; a missing part is
        // stored as null.
        return new JsonObject
        {
            ["values"] = rows?[0]?.DeepClone(),
            ["fonts"] = companyFields?["font"]?["selection"]?.DeepClone(),
            ["layouts"] = layouts?.DeepClone(),
        };
    }

    /// <summary>
    /// Values are cloned before sending so the caller's object stays free to use.
    /// </summary>
    public Task WriteCompanyAsync(int companyId, JsonObject values, CancellationToken ct = default) =>
        ExecuteAsync("res.company", "write", [new JsonArray((JsonNode)companyId), values.DeepClone()], null, ct);

    /// <summary>
    /// Layout fields requested from the company, filtered by CompanyLayoutAsync to those present on
    /// the server.
    /// </summary>
    public static readonly string[] CompanyLayoutFields =
        ["external_report_layout_id", "primary_color", "secondary_color", "font", "report_header", "report_footer"];
}
