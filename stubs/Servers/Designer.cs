// Stands in for the garnotra_report module inside Odoo: garnotra.report.design (designs kept with
// their versions, company templates, real data for the canvas, previews, analysis results and
// their Excel export) and garnotra.report.patch (edits of the standard reports, see QWeb.cs).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalroRio.Stubs;

internal sealed partial class Odoo
{
    private const string Design = "garnotra.report.design", Patch = "garnotra.report.patch", Version = "garnotra.report.version";

    private JsonNode? Module(Model m, string method, JsonArray a, JsonObject kw, int uid) => (m.Name, method) switch
    {
        (Design, "designer_info") => Info(uid),
        (Design, "save_design") => new JsonObject { ["id"] = Save(a[0], Str(a[1]), Str(a[2]), Str(a[3]), uid, false, a[4]?.GetValue<bool>() ?? true) },
        (Design, "save_template") => Save(a[0], Str(a[1]), Str(a[2]), Str(a[3]), uid, true, true),
        (Design, "company_templates") => new JsonArray([.. m.Rows.Where(r => Eq(r["is_template"], true)).Select(r => new JsonObject
        {
            ["id"] = Model.Id(r), ["name"] = Str(r["name"]), ["model"] = Str(r["model"]), ["design"] = Str(r["design"]),
            ["user"] = Text(Out(m, r, "user_id"), "many2one"),
        })]),
        (Design, "versions") => Versions(v => Eq(v["res_id"], a[0])),
        (Design, "version_data") => Row(Get(Version), a[0]!.GetValue<int>())["data"]!.DeepClone(),
        (Design, "sample_values") => Samples(Parse(a[0]), Get(Str(a[1])), a[2]),
        (Design, "preview") => Convert.ToBase64String(Preview(Parse(a[0]), Get(Str(a[1])), Ids(a[2]))),
        (Design, "preview_analysis") => Convert.ToBase64String(PreviewAnalysis(Parse(a[0]), a[1]!.AsObject())),
        (Design, "analysis_result") => Analyse(Parse(a[0]), a[1]!.AsObject()).Json,
        (Design, "export_xlsx") => Convert.ToBase64String(Files.Xlsx(Analyse(Parse(a[0]), a[1]!.AsObject()).Table)),
        (Patch, "standard_reports") => Read(Get("ir.actions.report"), Get("ir.actions.report").Rows, ["name", "model", "report_name"]),
        (Patch, "report_templates") => ReportTemplates(a[0]!.GetValue<int>(), uid),
        (Patch, "outline") => Outline(Str(a[0]), a.Count > 1 ? a[1] as JsonArray : null),
        (Patch, "get_operations") => StoredOps(Str(a[0])),
        (Patch, "save_operations") => SaveOps(Str(a[0]), a[1]!.AsArray(), uid),
        (Patch, "versions") => Versions(v => Str(v["key"]) == Str(a[0])),
        (Patch, "preview") => Convert.ToBase64String(PatchPreview(a[0]!.GetValue<int>(), Ids(a[1]), Str(a[2]), a[3] as JsonArray, uid)),
        _ => Orm(m, method, a, kw),
    };

    private static JsonObject Parse(JsonNode? design)
    {
        try { return JsonNode.Parse(Str(design))!.AsObject(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
        { throw new OdooError("odoo.exceptions.ValidationError", "The design is not valid JSON: " + e.Message); }
    }

    private static List<JsonObject> Items(JsonObject design) => [.. (design["items"] as JsonArray ?? []).OfType<JsonObject>()];

    private static string Now => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

    private JsonObject Info(int uid)
    {
        var info = data["designer"]!.DeepClone().AsObject();
        info["can_design"] = models["res.users"].Rows.First(u => Model.Id(u) == uid)["designer"]?.GetValue<bool>() == true;
        var companies = models["res.company"];
        info["companies"] = new JsonArray([.. companies.Rows.Select(c => new JsonObject { ["id"] = Model.Id(c), ["name"] = Display(companies, c) })]);
        return info;
    }

    /// <summary>Creates a design or company template, or updates one: an update whose design
    /// differs keeps the previous JSON as a version.</summary>
    private int Save(JsonNode? id, string name, string model, string json, int uid, bool template, bool publish)
    {
        Get(model);
        Parse(json);
        var designs = Get(Design);
        JsonObject row;
        if (Num(id) is { } n)
        {
            row = Row(designs, (int)n);
            if (Str(row["design"]) != json) AddVersion(Str(row["name"]), (int)n, null, Str(row["design"]), uid);
        }
        else designs.Rows.Add(row = new JsonObject { ["id"] = designs.NextId() });
        row["name"] = name;
        row["model"] = model;
        row["design"] = json;
        row["is_template"] = template;
        row["published"] = publish;
        row["user_id"] = uid;
        row["write_date"] = Now;
        return Model.Id(row);
    }

    private void AddVersion(string name, int? design, string? key, string data, int uid)
    {
        var versions = Get(Version);
        versions.Rows.Add(new JsonObject
        {
            ["id"] = versions.NextId(), ["name"] = name, ["res_id"] = design, ["key"] = key,
            ["data"] = data, ["user_id"] = uid, ["date"] = Now,
        });
    }

    /// <summary>The versions of one design or template part, newest first.</summary>
    private JsonArray Versions(Func<JsonObject, bool> of)
    {
        var versions = Get(Version);
        return new JsonArray([.. versions.Rows.Where(of).Reverse().Select(v => new JsonObject
        {
            ["id"] = Model.Id(v), ["name"] = Str(v["name"]), ["user"] = Text(Out(versions, v, "user_id"), "many2one"), ["date"] = Str(v["date"]),
        })]);
    }

    /// <summary>Each item's o.-path resolved on the record (the model's first without one); an
    /// unknown field is reported for its item, other expressions are left out.</summary>
    private JsonObject Samples(JsonObject design, Model m, JsonNode? record)
    {
        List<JsonObject> rows = Num(record) is { } id ? [Row(m, (int)id)] : [.. m.Rows.Take(1)];
        var vars = new Dictionary<string, (Model, List<JsonObject>)> { ["o"] = (m, rows) };
        JsonObject items = [];
        JsonArray errors = [];
        var list = Items(design);
        for (int i = 0; i < list.Count; i++)
        {
            try
            {
                if (Follow(Str(list[i]["value"]), vars) is { } v)
                    items[i.ToString()] = Text(v, list[i]["format"]?.GetValue<string>());
            }
            catch (OdooError e) { errors.Add(new JsonObject { ["item"] = i, ["error"] = e.Message }); }
        }
        return new JsonObject { ["record"] = rows.Count > 0 ? Display(m, rows[0]) : null, ["items"] = items, ["errors"] = errors };
    }

    /// <summary>One page per record and per copy (one bare page without records), the design's
    /// paper, each item's text or resolved value at its place. A wrong path is an error even
    /// without records.</summary>
    private byte[] Preview(JsonObject design, Model m, List<int> ids)
    {
        var items = Items(design);
        var none = new Dictionary<string, (Model, List<JsonObject>)> { ["o"] = (m, []) };
        items.ForEach(it => Follow(Str(it["value"]), none));
        var (w, h) = PageSize(design);
        int copies = Math.Max(1, (design["copies"] as JsonArray)?.Count ?? 0);
        List<List<JsonObject>> records = ids.Count > 0 ? [.. ids.Select(id => new List<JsonObject> { Row(m, id) })] : [[]];
        var pages = new List<PdfPage>();
        foreach (var rows in records)
            for (int c = 0; c < copies; c++)
            {
                var page = new PdfPage(w, h);
                var vars = new Dictionary<string, (Model, List<JsonObject>)> { ["o"] = (m, rows) };
                items.ForEach(it => Draw(page, it, Follow(Str(it["value"]), vars) is { } v ? Text(v, it["format"]?.GetValue<string>()) : null));
                pages.Add(page);
            }
        return Files.Pdf(pages);
    }

    /// <summary>An item on a page: lines and boxes drawn, then its value, else its own text.</summary>
    private static void Draw(PdfPage page, JsonObject it, string? value)
    {
        double x = Num(it["x"]) ?? 0, y = Num(it["y"]) ?? 0, w = Num(it["w"]) ?? 30, h = Num(it["h"]) ?? 6;
        switch (Str(it["type"]))
        {
            case "hline": page.Line(x, y, x + w, y); break;
            case "vline": page.Line(x, y, x, y + h); break;
            case "rect" or "boxes": page.Box(x, y, w, h); break;
        }
        if ((value ?? it["text"]?.GetValue<string>()) is { Length: > 0 } text)
            page.Text(x, y, Num(it["font"]?["size"]) ?? 10, text);
    }

    /// <summary>The page in mm: one label of a label sheet, else the paper (A4 portrait by default).</summary>
    private static (double W, double H) PageSize(JsonObject design)
    {
        if (design["labels"] is JsonObject l) return (Num(l["width"]) ?? 70, Num(l["height"]) ?? 37);
        var p = design["paper"] as JsonObject;
        var (w, h) = (p?["format"]?.GetValue<string>() ?? "A4") switch
        {
            "A4" => (210.0, 297.0), "A5" => (148, 210), "A3" => (297, 420), "Letter" => (215.9, 279.4), "Legal" => (215.9, 355.6),
            _ => (Num(p?["width"]) ?? 210, Num(p?["height"]) ?? 297),
        };
        return p?["orientation"]?.GetValue<string>() == "Landscape" ? (Math.Max(w, h), Math.Min(w, h)) : (w, h);
    }

    // ---------- analysis ----------

    private sealed record Result(JsonObject Json, List<List<object>> Table);

    /// <summary>The analysis model's records (its domain, the period on its date field) grouped by
    /// its rows field, each measure summed, counted, averaged or its least or greatest taken.</summary>
    private Result Analyse(JsonObject design, JsonObject conditions)
    {
        var a = design["analysis"] as JsonObject ?? throw new OdooError("odoo.exceptions.UserError", "The design has no analysis");
        var m = Get(Str(a["model"]));
        var rows = Search(m, a["domain"] as JsonArray ?? []);
        var period = conditions["period"]?.GetValue<string>() ?? a["period"]?.GetValue<string>() ?? "all";
        if (a["date_field"]?.GetValue<string>() is { } df && Period(period, DateOnly.FromDateTime(DateTime.Today)) is var (from, to))
        {
            Need(m, df);
            rows = [.. rows.Where(r => DateOnly.TryParse(Str(r[df]).Split(' ')[0], out var d) && d >= from && d <= to)];
        }
        var by = a["rows"]?["field"]?.GetValue<string>();
        var granularity = a["rows"]?["granularity"]?.GetValue<string>();
        var measures = (a["measures"] as JsonArray ?? []).Select(x => (Field: x?["field"]?.GetValue<string>() ?? "__count",
            Agg: x?["agg"]?.GetValue<string>(), Label: x?["label"]?.GetValue<string>() ?? "")).ToList();
        measures.Where(x => x.Field != "__count").ToList().ForEach(x => Need(m, x.Field));
        List<double> Values(IEnumerable<JsonObject> g) => [.. measures.Select(x =>
        {
            var v = g.Select(r => Num(r[x.Field]) ?? 0).DefaultIfEmpty();
            return x.Field == "__count" || x.Agg == "count" ? g.Count()
                : x.Agg switch { "avg" => v.Average(), "min" => v.Min(), "max" => v.Max(), _ => v.Sum() };
        })];
        string Key(JsonObject r)
        {
            var v = Follow("o." + by, new() { ["o"] = (m, [r]) })!.Value;
            var text = Text(v);
            if (v.Type is not ("date" or "datetime") || !DateTime.TryParse(text, out var d)) return text.Length > 0 ? text : "None";
            return granularity switch
            {
                "year" => $"{d:yyyy}", "quarter" => $"{d:yyyy}-Q{(d.Month + 2) / 3}", "month" => $"{d:yyyy-MM}",
                "week" => $"{System.Globalization.ISOWeek.GetYear(d)}-W{System.Globalization.ISOWeek.GetWeekOfYear(d):00}", _ => $"{d:yyyy-MM-dd}",
            };
        }
        var groups = rows.GroupBy(r => by is null ? "" : Key(r)).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (Label: g.Key, Values: Values(g))).ToList();
        var totals = Values(rows);
        var json = new JsonObject
        {
            ["period"] = period,
            ["measures"] = new JsonArray([.. measures.Select(x => (JsonNode)x.Label)]),
            ["rows"] = new JsonArray([.. groups.Select(g => new JsonObject
            {
                ["label"] = g.Label,
                ["values"] = new JsonArray([.. g.Values.Select(v => (JsonNode)v)]),
            })]),
            ["totals"] = new JsonArray([.. totals.Select(v => (JsonNode)v)]),
        };
        List<List<object>> table = [[a["rows"]?["title"]?.GetValue<string>() ?? by ?? "", .. measures.Select(x => x.Label)]];
        table.AddRange(groups.Select(g => (List<object>)[g.Label, .. g.Values.Cast<object>()]));
        table.Add(["Total", .. totals.Cast<object>()]);
        return new Result(json, table);
    }

    /// <summary>The first and last day of a period code; null for "all" (no limit).</summary>
    private static (DateOnly, DateOnly)? Period(string code, DateOnly t)
    {
        var month = new DateOnly(t.Year, t.Month, 1);
        var quarter = new DateOnly(t.Year, (t.Month - 1) / 3 * 3 + 1, 1);
        var year = new DateOnly(t.Year, 1, 1);
        var week = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));
        return code switch
        {
            "today" => (t, t), "yesterday" => (t.AddDays(-1), t.AddDays(-1)), "last_7_days" => (t.AddDays(-6), t),
            "this_week" => (week, week.AddDays(6)),
            "this_month" => (month, month.AddMonths(1).AddDays(-1)), "last_month" => (month.AddMonths(-1), month.AddDays(-1)),
            "this_quarter" => (quarter, quarter.AddMonths(3).AddDays(-1)), "last_quarter" => (quarter.AddMonths(-3), quarter.AddDays(-1)),
            "this_year" => (year, year.AddYears(1).AddDays(-1)), "last_year" => (year.AddYears(-1), year.AddDays(-1)),
            _ => null,
        };
    }

    /// <summary>One page: the items' texts, and the result as rows of text at each table item.</summary>
    private byte[] PreviewAnalysis(JsonObject design, JsonObject conditions)
    {
        var table = Analyse(design, conditions).Table;
        var (w, h) = PageSize(design);
        var page = new PdfPage(w, h);
        foreach (var it in Items(design))
        {
            Draw(page, it, null);
            if (Str(it["type"]) != "atable") continue;
            double x = Num(it["x"]) ?? 0, y = Num(it["y"]) ?? 0, step = Num(it["row_height"]) ?? 6.5;
            for (int i = 0; i < table.Count; i++)
                page.Text(x, y + i * step, Num(it["font"]?["size"]) ?? 9, string.Join("    ",
                    table[i].Select(v => v is double d ? Text(JsonValue.Create(d), "float") : (string)v)));
        }
        return Files.Pdf([page]);
    }
}
