// Stands in for the garnotra_report module inside Odoo: garnotra.report.design (designs kept with
// their versions, company templates, real data for the canvas, previews, analysis results and
// their Excel export) and garnotra.report.patch (edits of the standard reports, see QWeb.cs).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IronPython.Runtime.Operations;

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
        (Design, "sample_values") => Samples(Parse(a[0]), Get(Str(a[1])), a[2], uid),
        (Design, "preview") => Convert.ToBase64String(Preview(Parse(a[0]), Get(Str(a[1])), Ids(a[2]), uid)),
        (Design, "preview_analysis") => Convert.ToBase64String(PreviewAnalysis(Parse(a[0]), a[1]!.AsObject(), uid)),
        (Design, "analysis_result") => Analyse(Parse(a[0]), a[1]!.AsObject(), uid).Json,
        (Design, "export_xlsx") => Convert.ToBase64String(Files.Xlsx(Analyse(Parse(a[0]), a[1]!.AsObject(), uid).Table)),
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

    /// <summary>Each item's value, hidden and styled items, and the lines table's first line, on
    /// the record (the model's first without one); an expression that fails is reported for its
    /// item or column.</summary>
    private JsonObject Samples(JsonObject design, Model m, JsonNode? record, int uid)
    {
        List<JsonObject> rows = Num(record) is { } id ? [Row(m, (int)id)] : [.. m.Rows.Take(1)];
        var o = Of(m, rows);
        var names = Names(uid, ("o", o), ("docs", o), ("copy_label", (design["copies"] as JsonArray)?.FirstOrDefault() is { } copy ? Str(copy) : ""));
        bool bare = rows.Count == 0;
        JsonObject items = [];
        JsonArray errors = [], hidden = [], styled = [];
        var list = Items(design);
        for (int i = 0; i < list.Count; i++)
        {
            try
            {
                if (ItemText(list[i], names, bare) is { } text) items[i.ToString()] = text;
                if (!Visible(list[i], names, bare)) hidden.Add(i);
                if (list[i]["style_if"]?["when"]?.GetValue<string>() is { Length: > 0 } when && PythonOps.IsTrue(Eval(when, names, bare))) styled.Add(i);
            }
            catch (OdooError e) { errors.Add(new JsonObject { ["item"] = i, ["error"] = e.Message }); }
        }
        JsonArray? columns = null;
        if (design["lines"] is JsonObject t && Lines(t, names) is { } lines)
        {
            var line = new Dictionary<string, object?>(names) { ["line"] = lines.FirstOrDefault() ?? Of(lines.Model, []) };
            var cols = Columns(t);
            columns = [];
            for (int c = 0; c < cols.Count; c++)
            {
                try { columns.Add(Cell(cols[c], line, 0, bare || lines.Rows.Count == 0)); }
                catch (OdooError e) { columns.Add(""); errors.Add(new JsonObject { ["column"] = c + 1, ["error"] = e.Message }); }
            }
        }
        return new JsonObject
        {
            ["record"] = rows.Count > 0 ? Display(m, rows[0]) : null, ["items"] = items, ["errors"] = errors,
            ["columns"] = columns, ["hidden"] = hidden, ["styled"] = styled,
        };
    }

    /// <summary>One page per record and per copy (one bare page without records; one document for
    /// all records when its lines table lists the records themselves), the design's paper, each
    /// shown item's text or value at its place and the lines table. A wrong field is an error even
    /// without records.</summary>
    private byte[] Preview(JsonObject design, Model m, List<int> ids, int uid)
    {
        if (design["labels"] is JsonObject sheet) return Labels(design, sheet, m, ids, uid);
        var items = Items(design);
        var (w, h) = PageSize(design);
        List<string> copies = (design["copies"] as JsonArray)?.Select(Str).ToList() is { Count: > 0 } c ? c : [""];
        List<JsonObject> all = [.. ids.Select(id => Row(m, id))];
        List<List<JsonObject>> documents = all.Count == 0 || Str(design["lines"]?["field"]) == "__docs__" ? [all] : [.. all.Select(r => new List<JsonObject> { r })];
        var pages = new List<PdfPage>();
        foreach (var rows in documents)
            foreach (var copy in copies)
            {
                var page = new PdfPage(w, h);
                var names = Names(uid, ("o", Of(m, rows.Take(1))), ("docs", Of(m, all)), ("copy_label", copy));
                bool bare = rows.Count == 0;
                DrawItems(page, items, names, bare);
                if (design["lines"] is JsonObject t) DrawLines(page, t, names, bare);
                pages.Add(page);
            }
        return Files.Pdf(pages);
    }

    /// <summary>A label sheet on the design's paper: each record's labels (per_record: a number or
    /// an expression on o) in the sheet's cells, left to right and down after the cells the first
    /// sheet skips, a new sheet when one is full; each label framed when the sheet has outlines.</summary>
    private byte[] Labels(JsonObject design, JsonObject sheet, Model m, List<int> ids, int uid)
    {
        var (w, h) = PageSize(design);
        double lw = Num(sheet["width"]) ?? 70, lh = Num(sheet["height"]) ?? 37, left = Num(sheet["left"]) ?? 0,
            top = Num(sheet["top"]) ?? 0, gx = Num(sheet["gap_x"]) ?? 0, gy = Num(sheet["gap_y"]) ?? 0;
        int cols = (int)(Num(sheet["columns"]) ?? 3), cells = cols * (int)(Num(sheet["rows"]) ?? 8), at = (int)(Num(sheet["skip"]) ?? 0);
        List<JsonObject> all = [.. ids.Select(id => Row(m, id))], items = Items(design);
        var pages = new List<PdfPage>();
        foreach (var row in all.Count == 0 ? [null] : all.Cast<JsonObject?>())
        {
            var names = Names(uid, ("o", Of(m, row is null ? [] : [row])), ("docs", Of(m, all)));
            int per = row is null ? 1 : Convert.ToInt32(Eval(Str(sheet["per_record"]) is { Length: > 0 } p ? p : "1", names), CultureInfo.InvariantCulture);
            for (int k = 0; k < per; k++, at++)
            {
                if (pages.Count == 0 || at % cells == 0) pages.Add(new PdfPage(w, h));
                var page = pages[^1];
                page.Moved(left + at % cells % cols * (lw + gx), top + at % cells / cols * (lh + gy), () =>
                {
                    if (sheet["outline"]?.GetValue<bool>() == true) page.Box(0, 0, lw, lh);
                    DrawItems(page, items, names, row is null);
                });
            }
        }
        if (pages.Count == 0) pages.Add(new PdfPage(w, h));
        return Files.Pdf(pages);
    }

    /// <summary>The shown items on a page: each sub-table's rows, every other item's text or value.</summary>
    private static void DrawItems(PdfPage page, List<JsonObject> items, Dictionary<string, object?> names, bool bare)
    {
        foreach (var it in items.Where(it => Visible(it, names, bare)))
            if (Str(it["type"]) == "subtable") SubTable(page, it, names, bare);
            else Draw(page, it, ItemText(it, names, bare));
    }

    /// <summary>What an item prints: its value (a checkbox "1" when it holds, else "0"; rich text
    /// with its {expression|format} parts filled in); null when it has none.</summary>
    private static string? ItemText(JsonObject it, Dictionary<string, object?> names, bool bare)
    {
        var type = Str(it["type"]);
        if (type == "richtext")
            return Regex.Replace(Str(it["text"]).Replace("**", ""), @"\{([^{}|]+)(?:\|([^{}]*))?\}",
                x => Show(Eval(x.Groups[1].Value, names, bare), x.Groups[2].Success ? x.Groups[2].Value : null));
        if (it["value"]?.GetValue<string>() is not { Length: > 0 } expr) return null;
        var v = Eval(expr, names, bare);
        return type == "checkbox" ? PythonOps.IsTrue(v) ? "1" : "0" : Show(v, it["format"]?.GetValue<string>());
    }

    private static bool Visible(JsonObject it, Dictionary<string, object?> names, bool bare) =>
        it["visible_if"]?.GetValue<string>() is not { Length: > 0 } c || PythonOps.IsTrue(Eval(c, names, bare));

    private static List<JsonObject> Columns(JsonNode? table) => [.. (table?["columns"] as JsonArray ?? []).OfType<JsonObject>()];

    /// <summary>A column's value on a line: "#" its number, else its expression in its format.</summary>
    private static string Cell(JsonObject col, Dictionary<string, object?> names, int index, bool bare) => Str(col["value"]) switch
    {
        "#" => (index + 1).ToString(),
        "" => "",
        var e => Show(Eval(e, names, bare), col["format"]?.GetValue<string>()),
    };

    /// <summary>The lines of a lines table: its field's records on o (the printed records for
    /// __docs__) that match its domain, section and note lines too when it shows them; null
    /// without a field.</summary>
    private Records? Lines(JsonObject t, Dictionary<string, object?> names)
    {
        var field = Str(t["field"]);
        if (field.Length == 0) return null;
        var all = field == "__docs__" ? (Records)names["docs"]! : (Records)Field((Records)names["o"]!, field);
        var match = Search(all.Model, t["domain"] as JsonArray ?? [], all.Rows);
        bool sections = t["sections"]?.GetValue<bool>() == true;
        return Of(all.Model, all.Rows.Where(r => match.Contains(r) || sections && Str(r["display_type"]) is "line_section" or "line_note"));
    }

    /// <summary>The lines table: its column titles, then a row per line with each column's value at
    /// its column (a section or note line across the row), a group's name above its lines and its
    /// total below, as many rows as the table holds.</summary>
    private void DrawLines(PdfPage page, JsonObject t, Dictionary<string, object?> names, bool bare)
    {
        if (Lines(t, names) is not { } lines) return;
        var cols = Columns(t);
        double[] widths = [.. cols.Select(c => Num(c["w"]) ?? 20)];
        double x = Num(t["x"]) ?? 12, y = Num(t["y"]) ?? 80, h = Num(t["row_height"]) ?? 6.5, head = Num(t["header_height"]) ?? h, size = Num(t["font_size"]) ?? 9;
        bool grid = t["grid"]?.GetValue<bool>() ?? true;
        int room = (int)(Num(t["per_page"]) ?? 20), n = 0;
        Cells(page, x, y, head, widths, [.. cols.Select(c => Str(c["title"]))], size, grid);
        y += head;
        void Put(double[] w, string?[] texts)
        {
            if (room-- <= 0) return;
            Cells(page, x, y, h, w, texts, size, grid);
            y += h;
        }
        var group = t["group"] as JsonObject;
        var by = group?["by"]?.GetValue<string>();
        string? total = group?["total"]?.GetValue<bool>() == false ? null : group?["field"]?.GetValue<string>();
        foreach (var g in lines.Cast<Records>().GroupBy(l => by is { Length: > 0 } ? Show(Eval(by, new(names) { ["line"] = l }, bare)) : null))
        {
            if (g.Key is not null) Put([widths.Sum()], [g.Key]);
            foreach (var line in g)
            {
                if (Str(line.Rows[0]["display_type"]) is "line_section" or "line_note") { Put([widths.Sum()], [Show(Field(line, "name"))]); continue; }
                int k = n++;
                Put(widths, [.. cols.Select(c => Cell(c, new(names) { ["line"] = line }, k, bare))]);
            }
            if (g.Key is null || total is not { Length: > 0 }) continue;
            var texts = new string?[cols.Count];
            texts[0] = group!["label"]?.GetValue<string>() ?? "Total";
            texts[cols.FindIndex(c => Str(c["value"]) == "line." + total) is >= 0 and var at ? at : cols.Count - 1] =
                Show(g.Sum(l => Convert.ToDouble(Field(l, total), CultureInfo.InvariantCulture)), "money");
            Put(widths, texts);
        }
    }

    /// <summary>A sub-table: a row per record of its value (as sub), each column's value at its
    /// column, up to its rows.</summary>
    private static void SubTable(PdfPage page, JsonObject it, Dictionary<string, object?> names, bool bare)
    {
        var cols = Columns(it);
        double x = Num(it["x"]) ?? 0, y = Num(it["y"]) ?? 0, h = Num(it["row_height"]) ?? 5;
        var records = (Eval(Str(it["value"]), names, bare) as Records)?.Cast<Records>().Take((int)(Num(it["max_rows"]) ?? int.MaxValue)).ToList() ?? [];
        for (int i = 0; i < records.Count; i++)
            Cells(page, x, y + i * h, h, [.. cols.Select(c => Num(c["w"]) ?? 20)],
                [.. cols.Select(c => Cell(c, new(names) { ["sub"] = records[i] }, i, bare))], Num(it["font"]?["size"]) ?? 8, it["grid"]?.GetValue<bool>() ?? true);
    }

    /// <summary>One row of a table: each text at its column (a millimetre in, in the middle of the
    /// row's height), each cell framed when the table has a grid.</summary>
    private static void Cells(PdfPage page, double x, double y, double h, double[] widths, string?[] texts, double size, bool grid)
    {
        for (int i = 0; i < widths.Length; x += widths[i++])
        {
            if (grid) page.Box(x, y, widths[i], h);
            if (i < texts.Length && texts[i] is { Length: > 0 } text) page.Text(x + 1, y + Math.Max(0, h - size * 25.4 / 72) / 2, size, text);
        }
    }

    /// <summary>An item on a page: lines and boxes drawn, then its value, else its own text; an
    /// image shows no text, a checkbox an X when it holds.</summary>
    private static void Draw(PdfPage page, JsonObject it, string? value)
    {
        double x = Num(it["x"]) ?? 0, y = Num(it["y"]) ?? 0, w = Num(it["w"]) ?? 30, h = Num(it["h"]) ?? 6;
        switch (Str(it["type"]))
        {
            case "hline": page.Line(x, y, x + w, y); break;
            case "vline": page.Line(x, y, x, y + h); break;
            case "rect" or "boxes": page.Box(x, y, w, h); break;
            case "image": page.Box(x, y, w, h); return;
            case "checkbox": page.Box(x, y, w, h); value = value == "1" ? "X" : ""; break;
        }
        if ((value ?? it["text"]?.GetValue<string>()) is { Length: > 0 } text)
            page.Text(x, y, Num(it["font"]?["size"]) ?? 10, text);
    }

    /// <summary>The page in mm: one label of a label sheet, else the paper (A4 portrait by default).</summary>
    private static (double W, double H) PageSize(JsonObject design)
    {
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

    /// <summary>The analysis model's records (its domain, the period on its date field): a row per
    /// record with its detail columns' values, else grouped by its rows field (each group of its
    /// columns field a value column of its own, then the row's total), each measure summed,
    /// counted, averaged or its least or greatest taken; rows in its order, past its limit summed
    /// into one.</summary>
    private Result Analyse(JsonObject design, JsonObject conditions, int uid)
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
        if (a["detail"] is JsonObject detail) return Detail(detail, m, rows, period, uid);
        var by = a["rows"]?["field"]?.GetValue<string>();
        var across = a["columns"]?["field"]?.GetValue<string>() is { Length: > 0 } ? a["columns"] : null;
        var measures = (a["measures"] as JsonArray ?? []).Select(x => (Field: x?["field"]?.GetValue<string>() ?? "__count",
            Agg: x?["agg"]?.GetValue<string>(), Label: x?["label"]?.GetValue<string>() ?? "")).ToList();
        measures.Where(x => x.Field != "__count").ToList().ForEach(x => Need(m, x.Field));
        List<double> Measures(IEnumerable<JsonObject> g) => [.. measures.Select(x =>
        {
            var v = g.Select(r => Num(r[x.Field]) ?? 0).DefaultIfEmpty();
            return x.Field == "__count" || x.Agg == "count" ? g.Count()
                : x.Agg switch { "avg" => v.Average(), "min" => v.Min(), "max" => v.Max(), _ => v.Sum() };
        })];
        string Key(JsonObject r, JsonNode group)
        {
            var v = Follow("o." + Str(group["field"]), new() { ["o"] = (m, [r]) })!.Value;
            var text = Text(v);
            if (v.Type is not ("date" or "datetime") || !DateTime.TryParse(text, out var d)) return text.Length > 0 ? text : "None";
            return group["granularity"]?.GetValue<string>() switch
            {
                "year" => $"{d:yyyy}", "quarter" => $"{d:yyyy}-Q{(d.Month + 2) / 3}", "month" => $"{d:yyyy-MM}",
                "week" => $"{System.Globalization.ISOWeek.GetYear(d)}-W{System.Globalization.ISOWeek.GetWeekOfYear(d):00}", _ => $"{d:yyyy-MM-dd}",
            };
        }
        List<string> heads = across is null ? [] : [.. rows.Select(r => Key(r, across)).Distinct().Order(StringComparer.Ordinal)];
        List<double> Values(List<JsonObject> g) => [.. heads.SelectMany(h => Measures(g.Where(r => Key(r, across!) == h))), .. Measures(g)];
        var groups = rows.GroupBy(r => by is null ? "" : Key(r, a["rows"]!)).Select(g => (Label: g.Key, Rows: g.ToList()));
        groups = Str(a["order"]) == "measure_desc" ? groups.OrderByDescending(g => Measures(g.Rows).FirstOrDefault()) : groups.OrderBy(g => g.Label, StringComparer.Ordinal);
        var list = groups.ToList();
        if (a["limit"]?.GetValue<int>() is > 0 and var limit && list.Count > limit)
            list = [.. list.Take(limit), ("อื่น ๆ", [.. list.Skip(limit).SelectMany(g => g.Rows)])];
        var totals = Values(rows);
        var json = new JsonObject
        {
            ["period"] = period,
            ["measures"] = new JsonArray([.. measures.Select(x => (JsonNode)x.Label)]),
            ["columns"] = across is null ? null : new JsonArray([.. heads.Select(h => (JsonNode)h)]),
            ["rows"] = new JsonArray([.. list.Select(g => new JsonObject
            {
                ["label"] = g.Label,
                ["values"] = new JsonArray([.. Values(g.Rows).Select(v => (JsonNode)v)]),
            })]),
            ["totals"] = new JsonArray([.. totals.Select(v => (JsonNode)v)]),
        };
        if (across is null) json.Remove("columns");
        List<List<object>> table = [[a["rows"]?["title"]?.GetValue<string>() ?? by ?? "",
            .. heads.SelectMany(h => measures.Select(x => measures.Count == 1 ? h : $"{h} {x.Label}")),
            .. measures.Select(x => across is null ? x.Label : $"Total {x.Label}".Trim())]];
        table.AddRange(list.Select(g => (List<object>)[g.Label, .. Values(g.Rows).Cast<object>()]));
        table.Add(["Total", .. totals.Cast<object>()]);
        return new Result(json, table);
    }

    /// <summary>A row per record (in the detail's order, up to its max) with each detail column's
    /// value (line = the record, # its number), and the sums of the columns that have a total.</summary>
    private Result Detail(JsonObject detail, Model m, List<JsonObject> rows, string period, int uid)
    {
        var cols = Columns(detail);
        var names = RunNames(period, uid);
        var records = Order(rows, detail["order"]).Take(detail["max"]?.GetValue<int>() is > 0 and var max ? max : int.MaxValue).ToList();
        var values = records.Select((r, i) => cols.Select(c => Str(c["value"]) switch
        {
            "#" => (i + 1).ToString(), "" => null, var e => Eval(e, new(names) { ["line"] = Of(m, [r]) }),
        }).ToList()).ToList();
        var totals = cols.Select((c, k) => c["total"]?.GetValue<bool>() == true
            ? (double?)values.Sum(v => v[k] is double or int ? Convert.ToDouble(v[k], CultureInfo.InvariantCulture) : 0) : null).ToList();
        var json = new JsonObject
        {
            ["period"] = period,
            ["columns"] = new JsonArray([.. cols.Select(c => (JsonNode)Str(c["title"]))]),
            ["rows"] = new JsonArray([.. values.Select((v, i) => new JsonObject
            {
                ["label"] = (i + 1).ToString(),
                ["values"] = new JsonArray([.. v.Select((x, k) => (JsonNode)Show(x, cols[k]["format"]?.GetValue<string>()))]),
            })]),
            ["totals"] = new JsonArray([.. totals.Select(t => t is { } d ? (JsonNode)d : null)]),
        };
        List<List<object>> table = [[.. cols.Select(c => Str(c["title"]))]];
        table.AddRange(values.Select(v => v.Select((x, k) => x is double or int ? Convert.ToDouble(x, CultureInfo.InvariantCulture) : (object)Show(x, cols[k]["format"]?.GetValue<string>())).ToList()));
        table.Add([.. totals.Select((t, k) => t is { } d ? d : (object)(k == 0 ? "Total" : ""))]);
        return new Result(json, table);
    }

    /// <summary>The names of an analysis report's expressions: o is its run, with the period's text.</summary>
    private Dictionary<string, object?> RunNames(string period, int uid)
    {
        var text = Period(period, DateOnly.FromDateTime(DateTime.Today)) is var (from, to) ? $"{from:dd/MM/yyyy} - {to:dd/MM/yyyy}" : "ทั้งหมด";
        var run = Of(Get("garnotra.report.run"), [new JsonObject { ["id"] = 0, ["period_text"] = text }]);
        return Names(uid, ("o", run), ("docs", run));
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

    /// <summary>One page: the shown items' texts and values, and the result at each table item, a
    /// row of cells per group (or record) as many as it holds, then the totals.</summary>
    private byte[] PreviewAnalysis(JsonObject design, JsonObject conditions, int uid)
    {
        var result = Analyse(design, conditions, uid);
        var names = RunNames(Str(result.Json["period"]), uid);
        var (w, h) = PageSize(design);
        var page = new PdfPage(w, h);
        var detail = design["analysis"]?["detail"] is JsonObject d ? Columns(d) : null;
        foreach (var it in Items(design).Where(it => Visible(it, names, false)))
        {
            Draw(page, it, ItemText(it, names, false));
            if (Str(it["type"]) != "atable") continue;
            var table = result.Table;
            if (Num(it["per_page"]) is { } room && table.Count > room + 2) table = [.. table.Take((int)room + 1), table[^1]];
            double[] widths = detail?.Select(c => Num(c["w"]) ?? 20).ToArray()
                ?? [Num(it["label_width"]) ?? 60, .. Enumerable.Repeat(Num(it["col_width"]) ?? 25, table[0].Count - 1)];
            double x = Num(it["x"]) ?? 0, y = Num(it["y"]) ?? 0, step = Num(it["row_height"]) ?? 6.5, head = Num(it["header_height"]) ?? step;
            for (int i = 0; i < table.Count; y += i++ == 0 ? head : step)
                Cells(page, x, y, i == 0 ? head : step, widths, [.. table[i].Select(v => v is double n ? Text(JsonValue.Create(n), "float") : v.ToString())],
                    Num(it["font"]?["size"]) ?? 9, it["grid"]?.GetValue<bool>() ?? true);
        }
        return Files.Pdf([page]);
    }
}
