/*
 * Builds JSON patch operations for an outline node, each carrying an "op" kind, the node's xpath
 * and a short "note" for display. Text, Style, Field and Words build the XML or style value with
 * System.Xml.Linq. Field and Words pass their content through Sibling to fit the target's layout,
 * then through Insert to form the op. Describe turns a stored op back into a short label, and
 * treats a "replace" whose note is "QWeb" as a raw edit made by Replace.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace GalroRio.Data;

/// <summary>Build patch ops (qweb/move/hide/attributes).</summary>
internal static class PatchOps
{
    public static JsonObject Hide(OutlineNode n) => new()
    {
        ["op"] = "hide", ["xpath"] = n.XPath,
        ["tag"] = n.Tag, ["note"] = n.Label,
    };

    public static JsonObject Text(OutlineNode n, string text)
    {
        // Only the first direct text child is replaced, so later text and child elements stay as
        // they are; with no text child, the text goes at the start.
        var el = XElement.Parse(n.Xml, LoadOptions.PreserveWhitespace);
        var first = el.Nodes().OfType<XText>().FirstOrDefault();
        if (first != null) first.Value = text;
        else el.AddFirst(new XText(text));
        return new JsonObject
        {
            ["op"] = "replace", ["xpath"] = n.XPath,
            ["xml"] = el.ToString(SaveOptions.DisableFormatting), ["note"] = text,
        };
    }

    /// <summary>Merge CSS props into the element's style attribute.</summary>
    public static JsonObject Style(OutlineNode n, IDictionary<string, string> changes)
    {
        var props = new List<(string, string)>();
        if (n.Attrs.TryGetValue("style", out var cur))
            foreach (var d in cur.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Splitting into at most two parts keeps colons inside values, and declarations
                // without a colon are dropped.
                var kv = d.Split(':', 2);
                if (kv.Length == 2) props.Add((kv[0].Trim().ToLowerInvariant(), kv[1].Trim()));
            }
        foreach (var (k, v) in changes)
        {
            // A changed property is removed and re-added at the end, e.g. style
            // "color:red;width:5px" with {color: blue} gives "width:5px;color:blue".
            props.RemoveAll(p => p.Item1 == k);
            if (v.Length > 0) props.Add((k, v));          // empty value = remove property
        }
        var style = string.Join(";", props.Select(p => $"{p.Item1}:{p.Item2}"));
        return new JsonObject
        {
            ["op"] = "attributes", ["xpath"] = n.XPath,
            ["attrs"] = new JsonObject { ["style"] = style }, ["note"] = style,
        };
    }

    public static JsonObject Field(OutlineNode n, string path, string label, string position, string format)
    {
        // Without a format the path is bound with t-field; with one it is printed through a helper
        // expression.
        XElement value = string.IsNullOrEmpty(format)
            ? new XElement("span", new XAttribute("t-field", path))
            : new XElement("span", new XAttribute("t-out", Helper(path, format)));
        var content = string.IsNullOrWhiteSpace(label)
            ? value
            : new XElement("div", new XElement("strong", label.Trim() + " "), value);
        return Insert(n, Sibling(n, position, content).ToString(SaveOptions.DisableFormatting), position, label + " {" + path + "}");
    }

    /// <summary>
    /// "inside" keeps the content as it is; a td or th target gets a new cell of the same tag, and
    /// a target with a col or col-* class gets a div with its classes, e.g. "col-6 text-end", so
    /// the new element sits in the same kind of cell or column.
    /// </summary>
    static XElement Sibling(OutlineNode n, string position, XElement content) =>
        position == "inside" ? content
        : n.Tag is "td" or "th" ? new XElement(n.Tag, content)
        : n.Attrs.GetValueOrDefault("class", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
              .Any(c => c == "col" || c.StartsWith("col-"))
            ? new XElement("div", new XAttribute("class", string.Join(" ", n.Attrs["class"].Split(' ', StringSplitOptions.RemoveEmptyEntries))), content)
            : content;

    static string Helper(string path, string format)
    {
        // The helper is reached through the first segment of the path, e.g. "doc.amount" gives
        // "doc.env['garnotra.report.helper']".
        var obj = path.Split('.')[0] + ".env['garnotra.report.helper']";
        return format switch
        {
            "money" => $"{obj}.money({path})",
            "baht_text" => $"{obj}.baht_text({path})",
            "date_th" => $"{obj}.date_th({path}, 'long')",
            "date_th_short" => $"{obj}.date_th({path}, 'short')",
            "date_th_numeric" => $"{obj}.date_th({path}, 'numeric')",
            _ when format.StartsWith("number:") => $"{obj}.number({path}, {int.Parse(format[7..])})",
            _ => path,
        };
    }

    public static JsonObject Words(OutlineNode n, string text, string position) =>
        Insert(n, Sibling(n, position, new XElement("span", text)).ToString(SaveOptions.DisableFormatting), position, text);

    public static JsonObject Insert(OutlineNode n, string xml, string position, string note) => new()
    {
        ["op"] = "insert", ["xpath"] = n.XPath,
        ["position"] = position, ["xml"] = xml, ["note"] = note,
    };

    public static JsonObject Move(OutlineNode source, OutlineNode target, string position) => new()
    {
        ["op"] = "move", ["xpath"] = target.XPath,
        ["position"] = position, ["source"] = source.XPath,
        ["note"] = source.Label + " → " + target.Label,
    };

    public static JsonObject Replace(OutlineNode n, string xml)
    {
        // The wrapper lets a fragment with several top-level nodes parse, and malformed XML throws
        // before any op is built.
        XElement.Parse("<root>" + xml + "</root>");       // validate before storing
        return new JsonObject
        {
            ["op"] = "replace", ["xpath"] = n.XPath, ["xml"] = xml, ["note"] = "QWeb",
        };
    }

    public static string Describe(JsonNode? op)
    {
        // The note falls back to the xpath, then to an empty string.
        var note = op?["note"]?.GetValue<string>() ?? op?["xpath"]?.GetValue<string>() ?? "";
        if (note.Length > 60) note = note[..60] + "…";
        return op?["op"]?.GetValue<string>() switch
        {
            "hide" => L.F("ซ่อน: {0}", note),
            "attributes" => L.F("รูปแบบ: {0}", note),
            "replace" when op?["note"]?.GetValue<string>() == "QWeb" => L.T("แก้ QWeb"),
            "replace" => L.F("ข้อความ: {0}", note),
            "insert" => L.F("เพิ่ม: {0}", note),
            "move" => L.F("ย้าย: {0}", note),
            var o => o ?? "?",
        };
    }
}
