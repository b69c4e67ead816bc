// Stands in for the garnotra_report module's editing of Odoo's standard reports and for Odoo's
// QWeb engine: templates of its own (Data/templates.xml), the stored operations applied to them as
// view inheritance would, their outline, and the report rendered as plain lines of text.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace GalroRio.Stubs;

internal sealed partial class Odoo
{
    private readonly Dictionary<string, XElement> templates;

    private JsonArray StoredOps(string key) =>
        Get(Patch).Rows.FirstOrDefault(r => Str(r["key"]) == key) is { } row ? JsonNode.Parse(Str(row["operations"]))!.AsArray() : [];

    /// <summary>Stores a part's operations once they all apply; the list they replace is kept as a version.</summary>
    private bool SaveOps(string key, JsonArray ops, int uid)
    {
        Arch(key, ops);
        var patches = Get(Patch);
        var row = patches.Rows.FirstOrDefault(r => Str(r["key"]) == key);
        if (row is null) patches.Rows.Add(row = new JsonObject { ["id"] = patches.NextId(), ["key"] = key, ["operations"] = "[]" });
        var old = Str(row["operations"]);
        if (old != "[]" && old != ops.ToJsonString())
            AddVersion($"{key} ({JsonNode.Parse(old)!.AsArray().Count})", null, key, old, uid);
        row["operations"] = ops.ToJsonString();
        return true;
    }

    /// <summary>A template with the given operations applied, else with the stored ones.</summary>
    private XElement Arch(string key, JsonArray? ops = null)
    {
        var doc = new XDocument(new XElement(templates.GetValueOrDefault(key)
            ?? throw new OdooError("builtins.ValueError", $"View '{key}' not found")));
        foreach (var op in ops ?? StoredOps(key))
            Apply(doc, key, op!.AsObject());
        return doc.Root!;
    }

    private static void Apply(XDocument doc, string key, JsonObject op)
    {
        var target = Find(doc, key, Str(op["xpath"]));
        var position = Str(op["position"]);
        switch (Str(op["op"]))
        {
            case "hide":
                var style = target.Attribute("style")?.Value.Trim().TrimEnd(';');
                target.SetAttributeValue("style", (style is { Length: > 0 } ? style + ";" : "") + "display:none");
                break;
            case "attributes":
                foreach (var (k, v) in op["attrs"]!.AsObject())
                    target.SetAttributeValue(k, Str(v) is { Length: > 0 } s ? s : null);
                break;
            case "replace": target.ReplaceWith(Fragment(op["xml"])); break;
            case "insert": Place(target, position, Fragment(op["xml"])); break;
            case "move":
                var source = Find(doc, key, Str(op["source"]));
                source.Remove();
                Place(target, position, source);
                break;
            default: throw new OdooError("odoo.exceptions.ValidationError", $"Unknown operation '{Str(op["op"])}'");
        }
    }

    private static XElement Find(XDocument doc, string key, string xpath)
    {
        try
        {
            return doc.XPathSelectElements(xpath).FirstOrDefault()
                ?? throw new OdooError("odoo.exceptions.ValidationError", $"Element '{xpath}' cannot be located in template '{key}'");
        }
        catch (XPathException e) { throw new OdooError("odoo.exceptions.ValidationError", $"Invalid expression '{xpath}': {e.Message}"); }
    }

    private static object[] Fragment(JsonNode? xml)
    {
        try { return [.. XElement.Parse("<root>" + Str(xml) + "</root>", LoadOptions.PreserveWhitespace).Nodes()]; }
        catch (XmlException e) { throw new OdooError("odoo.exceptions.ValidationError", "Invalid XML: " + e.Message); }
    }

    private static void Place(XElement target, string position, object content)
    {
        switch (position)
        {
            case "before": target.AddBeforeSelf(content); break;
            case "after": target.AddAfterSelf(content); break;
            case "inside": target.Add(content); break;
            default: throw new OdooError("odoo.exceptions.ValidationError", $"Invalid position '{position}'");
        }
    }

    /// <summary>Every element under the template's root, in document order.</summary>
    private JsonArray Outline(string key, JsonArray? ops) => new([.. Arch(key, ops).Descendants().Select(e => (JsonNode)new JsonObject
    {
        ["depth"] = e.Ancestors().Count() - 1,
        ["tag"] = e.Name.LocalName,
        ["label"] = Label(e),
        ["xpath"] = XPathOf(e),
        ["attrs"] = new JsonObject(e.Attributes().Select(a => KeyValuePair.Create(a.Name.LocalName, (JsonNode?)a.Value))),
        ["xml"] = e.ToString(SaveOptions.DisableFormatting),
        ["children"] = e.Elements().Count(),
        ["has_else"] = e.ElementsAfterSelf().FirstOrDefault() is { } next && (next.Attribute("t-else") ?? next.Attribute("t-elif")) is not null,
    })]);

    /// <summary>What a person sees of an element: its own text, else what it prints or calls, else its name.</summary>
    private static string Label(XElement e) =>
        string.Join(" ", e.Nodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0)) is { Length: > 0 } own ? own
        : new[] { "t-field", "t-out", "t-esc", "t-call", "t-foreach", "name" }.Select(a => e.Attribute(a)?.Value).FirstOrDefault(v => v is not null) ?? "";

    /// <summary>By its name when no other element has it, else by position from the root.</summary>
    private static string XPathOf(XElement e) =>
        e.Attribute("name")?.Value is { } n && e.Document!.Descendants(e.Name).Count(x => x.Attribute("name")?.Value == n) == 1
            ? $"//{e.Name.LocalName}[@name='{n}']"
            : string.Concat(e.AncestorsAndSelf().Reverse().Select(x => $"/{x.Name.LocalName}[{x.ElementsBeforeSelf(x.Name).Count() + 1}]"));

    /// <summary>The report's templates reached by t-call from its own, the record variable of its
    /// loop over docs, the company's layout and the main template (the one called in that loop).</summary>
    private JsonObject ReportTemplates(int reportId, int uid)
    {
        var name = Str(Row(Get("ir.actions.report"), reportId)["report_name"]);
        var list = new JsonArray();
        void Walk(string key, int depth)
        {
            if (!templates.ContainsKey(key) || list.Any(t => Str(t!["key"]) == key)) return;
            list.Add(new JsonObject { ["key"] = key, ["name"] = key.Split('.')[^1], ["depth"] = depth, ["changes"] = StoredOps(key).Count });
            foreach (var call in Arch(key).Descendants().Select(e => e.Attribute("t-call")?.Value).OfType<string>())
                Walk(call, depth + 1);
        }
        Walk(name, 0);
        var loop = templates.ContainsKey(name) ? Arch(name).Descendants().FirstOrDefault(e => e.Attribute("t-foreach")?.Value == "docs") : null;
        return new JsonObject
        {
            ["templates"] = list,
            ["record_var"] = loop?.Attribute("t-as")?.Value ?? "o",
            ["layout"] = Layout(uid),
            ["main"] = loop?.Descendants().Select(e => e.Attribute("t-call")?.Value).FirstOrDefault(k => k is not null && templates.ContainsKey(k)) ?? name,
        };
    }

    /// <summary>The user's company's document layout (Odoo's standard one when none is set).</summary>
    private string Layout(int uid)
    {
        var user = Row(models["res.users"], uid);
        var company = Row(models["res.company"], (int)(Num(user["company_id"]) ?? 1));
        return Num(company["external_report_layout_id"]) is { } view ? Str(Row(models["ir.ui.view"], (int)view)["key"]) : "web.external_layout_standard";
    }

    /// <summary>The report printed for the records with the part's operations (given, else stored)
    /// applied; nothing is saved. An operation that does not apply is an error.</summary>
    private byte[] PatchPreview(int reportId, List<int> ids, string key, JsonArray? ops, int uid)
    {
        var report = Row(Get("ir.actions.report"), reportId);
        var m = Get(Str(report["model"]));
        var user = Row(models["res.users"], uid);
        var vars = new Dictionary<string, (Model, List<JsonObject>)>
        {
            ["docs"] = (m, [.. ids.Select(id => Row(m, id))]),
            ["company"] = (models["res.company"], [Row(models["res.company"], (int)(Num(user["company_id"]) ?? 1))]),
        };
        var render = new Render(this, key, Arch(key, ops), Layout(uid));
        render.Call(Str(report["report_name"]), vars, []);
        render.Break();
        var pages = new List<PdfPage>();
        foreach (var lines in render.Pages)
            for (int i = 0; i == 0 || i < lines.Count; i += 44)
            {
                var page = new PdfPage(210, 297);
                for (int j = i; j < Math.Min(i + 44, lines.Count); j++) page.Text(15, 15 + (j - i) * 6, 10, lines[j]);
                pages.Add(page);
            }
        return Files.Pdf(pages);
    }

    /// <summary>
    /// QWeb rendered as lines of text: block elements start a line, t-field/t-out/t-esc print a
    /// dotted path (other expressions are left out), t-foreach repeats (each of the docs on a page
    /// of its own), t-if/t-elif/t-else test a path's value (other tests hold), t-call renders the
    /// template with its body as t-out="0", and elements hidden by display:none are left out.
    /// </summary>
    private sealed class Render(Odoo odoo, string key, XElement edited, string layout)
    {
        public readonly List<List<string>> Pages = [[]];
        private readonly StringBuilder line = new();

        public void Call(string name, Dictionary<string, (Model, List<JsonObject>)> v, IEnumerable<XNode> body)
        {
            if (name == "web.external_layout") name = layout;
            var arch = name == key ? edited : odoo.templates.ContainsKey(name) ? odoo.Arch(name) : null;
            // A template the stand-in does not have shows only the body it was called with.
            if (arch is null) Nodes(body, v, []);
            else Nodes(arch.Nodes(), v, body);
        }

        public void Break()
        {
            if (line.Length > 0) Pages[^1].Add(line.ToString().Trim());
            line.Clear();
        }

        private void Nodes(IEnumerable<XNode> nodes, Dictionary<string, (Model, List<JsonObject>)> v, IEnumerable<XNode> body)
        {
            bool shown = true;
            foreach (var n in nodes)
            {
                if (n is XText t) line.Append(' ').Append(t.Value.Trim());
                if (n is not XElement e) continue;
                if (e.Attribute("t-else") is not null) { if (!shown) Element(e, v, body); shown = true; }
                else if (e.Attribute("t-elif") is { } elif) { if (!shown && (shown = True(elif.Value, v))) Element(e, v, body); }
                else if (e.Attribute("t-if") is { } cond) { if (shown = True(cond.Value, v)) Element(e, v, body); }
                else Element(e, v, body);
            }
        }

        private bool True(string expr, Dictionary<string, (Model, List<JsonObject>)> v) =>
            odoo.Follow(expr, v) is not { } r || r.Value is JsonArray { Count: > 0 } || (Text(r).Length > 0 && Text(r) != "0.00" && Text(r) != "0");

        private void Element(XElement e, Dictionary<string, (Model, List<JsonObject>)> v, IEnumerable<XNode> body)
        {
            if (e.Attribute("style")?.Value.Replace(" ", "").Contains("display:none") == true) return;
            if (e.Attribute("t-foreach") is { } each)
            {
                var items = odoo.Follow(each.Value, v);
                var name = e.Attribute("t-as")?.Value ?? "item";
                int i = 0;
                foreach (var row in items?.Rows ?? [])
                {
                    if (each.Value == "docs" && i++ > 0) { Break(); Pages.Add([]); }
                    Inner(e, new(v) { [name] = (items!.Value.Model!, [row]) }, body);
                }
                return;
            }
            Inner(e, v, body);
        }

        private void Inner(XElement e, Dictionary<string, (Model, List<JsonObject>)> v, IEnumerable<XNode> body)
        {
            if (e.Attribute("t-call") is { } call) { Call(call.Value, v, e.Nodes()); return; }
            var expr = (e.Attribute("t-field") ?? e.Attribute("t-out") ?? e.Attribute("t-esc"))?.Value;
            bool block = e.Name.LocalName is "div" or "p" or "tr" or "table" or "h1" or "h2" or "h3" or "h4";
            if (block) Break();
            if (expr == "0") Nodes(body, v, []);
            else if (expr is null) Nodes(e.Nodes(), v, body);
            else if (odoo.Follow(expr, v) is { } value) line.Append(' ').Append(Text(value));
            if (block) Break();
        }
    }
}
