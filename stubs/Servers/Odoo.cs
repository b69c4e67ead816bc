// Stands in for an Odoo 17–20 server: JSON-RPC at /jsonrpc (common.version, common.authenticate,
// object.execute_kw) and /web/database/list, with the ordinary models answered from Data/odoo.json.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalroRio.Stubs;

/// <summary>An error Odoo sends back as a JSON-RPC error object; Name is the Python exception.</summary>
internal sealed class OdooError(string name, string message) : Exception(message)
{
    public string Name { get; } = name;
}

/// <summary>One model of the data file: its fields (name → [label, type, relation or selection,
/// inverse field]) and its rows. Relations are stored as ids; one2many are found through their
/// inverse field. Rows may carry keys that are no field (a user's password), which no read shows.</summary>
internal sealed class Model(string name, JsonObject def)
{
    public string Name { get; } = name;
    public string Label { get; } = def["name"]!.GetValue<string>();
    public bool Transient { get; } = def["transient"]?.GetValue<bool>() ?? false;
    public JsonObject Fields { get; } = (JsonObject)def["fields"]!;
    public List<JsonObject> Rows { get; } = [.. def["records"]!.AsArray().Select(r => (JsonObject)r!.DeepClone())];

    public string Type(string field) => Fields[field]![1]!.GetValue<string>();
    public string? Relation(string field) => Fields[field]!.AsArray().Count > 2 && Fields[field]![2] is JsonValue v ? v.GetValue<string>() : null;
    private int lastId;
    public int NextId() => lastId = Math.Max(lastId, Rows.Count == 0 ? 0 : Rows.Max(r => Id(r))) + 1;
    public static int Id(JsonObject row) => row["id"]!.GetValue<int>();
}

internal sealed partial class Odoo
{
    private readonly JsonObject data = JsonNode.Parse(StubServer.Resource("odoo.json"))!.AsObject();
    private readonly Dictionary<string, Model> models = [];
    private readonly int major;
    private readonly bool module;

    public Odoo(int major, bool module)
    {
        this.major = major;
        this.module = module;
        foreach (var (name, def) in data["models"]!.AsObject())
            models[name] = new Model(name, def!.AsObject());
        // Every model has a display_name, computed and not stored.
        foreach (var m in models.Values)
            m.Fields["display_name"] = new JsonArray("Display Name", "char");
        // ir.model lists the models of the data file; the module's models only when it is installed.
        int id = 1;
        models["ir.model"].Rows.AddRange(models.Values.Where(m => Exists(m.Name)).Select(m => new JsonObject
        {
            ["id"] = id++, ["model"] = m.Name, ["name"] = m.Label, ["transient"] = m.Transient,
        }));
        if (!module)
            models["ir.module.module"].Rows.First(r => Str(r["name"]) == "garnotra_report")["state"] = "uninstalled";
        templates = System.Xml.Linq.XDocument.Parse(StubServer.Resource("templates.xml")).Root!.Elements()
            .ToDictionary(t => t.Attribute("t-name")!.Value);
    }

    private bool Exists(string model) => models.ContainsKey(model) && (module || !model.StartsWith("garnotra."));

    /// <summary>The JSON-RPC envelope: a result, or Odoo's error object.</summary>
    public JsonObject Answer(string path, JsonObject request)
    {
        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
        try
        {
            var p = request["params"] as JsonObject ?? [];
            answer["result"] = path == "/web/database/list"
                ? data["databases"]!.DeepClone()
                : Call(Str(p["service"]), Str(p["method"]), p["args"] as JsonArray ?? []);
        }
        catch (OdooError e)
        {
            answer["error"] = new JsonObject
            {
                ["code"] = 200, ["message"] = "Odoo Server Error",
                ["data"] = new JsonObject
                {
                    ["name"] = e.Name, ["message"] = e.Message, ["arguments"] = new JsonArray(e.Message),
                    ["debug"] = $"Traceback (most recent call last):\n  (stand-in)\n{e.Name}: {e.Message}",
                },
            };
        }
        return answer;
    }

    private JsonNode? Call(string service, string method, JsonArray a) => (service, method) switch
    {
        ("common", "version") => new JsonObject
        {
            ["server_version"] = $"{major}.0",
            ["server_version_info"] = new JsonArray(major, 0, 0, "final", 0, ""),
            ["server_serie"] = $"{major}.0", ["protocol_version"] = 1,
        },
        ("common", "authenticate") => User(a[0], Str(a[1]), a[2]) is { } u ? u["id"]!.DeepClone() : false,
        ("object", "execute_kw") => Execute(a),
        _ => throw new OdooError("builtins.NameError", $"No method {method} on service {service}"),
    };

    /// <summary>The user with this login and password in a database of the server, else null.</summary>
    private JsonObject? User(JsonNode? db, string login, JsonNode? password) =>
        data["databases"]!.AsArray().Any(d => Str(d) == Str(db))
            ? models["res.users"].Rows.FirstOrDefault(u => Str(u["login"]) == login && Str(u["password"]) == Str(password))
            : null;

    private JsonNode? Execute(JsonArray a)
    {
        // [db, uid, password, model, method, args, kwargs]: the uid must be the user whose password it is.
        var user = models["res.users"].Rows.FirstOrDefault(u => Eq(u["id"], a[1]));
        if (user is null || User(a[0], Str(user["login"]), a[2]) is null)
            throw new OdooError("odoo.exceptions.AccessDenied", "Access Denied");
        string model = Str(a[3]), method = Str(a[4]);
        var args = a.Count > 5 ? a[5] as JsonArray ?? [] : [];
        var kw = a.Count > 6 ? a[6] as JsonObject ?? [] : [];
        var m = Get(model);
        return model is Design or Patch ? Module(m, method, args, kw, Model.Id(user)) : Orm(m, method, args, kw);
    }

    /// <summary>The ORM methods every model answers.</summary>
    private JsonNode? Orm(Model m, string method, JsonArray args, JsonObject kw) => method switch
    {
        "fields_get" => FieldsGet(m, kw["attributes"] as JsonArray),
        "search_read" => Read(m, Order(Search(m, Arg(args, kw, 0, "domain") as JsonArray ?? []), kw["order"])
            .Take(kw["limit"]?.GetValue<int>() is > 0 and var n ? n : int.MaxValue), kw["fields"] as JsonArray),
        "read" => Read(m, Ids(Arg(args, kw, 0, "ids")).Select(id => Row(m, id)), Arg(args, kw, 1, "fields") as JsonArray),
        "name_search" => new JsonArray([.. m.Rows
            .Where(r => Display(m, r).Contains(Str(Arg(args, kw, 0, "name")), StringComparison.CurrentCultureIgnoreCase))
            .Take(kw["limit"]?.GetValue<int>() is > 0 and var n ? n : 100)
            .Select(r => new JsonArray(Model.Id(r), Display(m, r)))]),
        "write" => Write(m, Ids(args[0]), (JsonObject)args[1]!),
        "unlink" => Unlink(m, Ids(args[0])),
        _ => throw new OdooError("builtins.AttributeError", $"The method '{method}' does not exist on the model '{m.Name}'"),
    };

    private static JsonNode? Arg(JsonArray args, JsonObject kw, int i, string name) => args.Count > i ? args[i] : kw[name];

    private static List<int> Ids(JsonNode? n) => n is JsonArray a ? [.. a.Select(x => x!.GetValue<int>())] : [n!.GetValue<int>()];

    private Model Get(string model) =>
        Exists(model) ? models[model] : throw new OdooError("builtins.KeyError", $"'{model}'");

    private static JsonObject Row(Model m, int id) =>
        m.Rows.FirstOrDefault(r => Model.Id(r) == id)
        ?? throw new OdooError("odoo.exceptions.MissingError", $"Record does not exist or has been deleted.\n(Record: {m.Name}({id},))");

    private static void Need(Model m, string field)
    {
        if (!m.Fields.ContainsKey(field))
            throw new OdooError("builtins.ValueError", $"Invalid field '{field}' on model '{m.Name}'");
    }

    // ---------- ORM ----------

    private static JsonObject FieldsGet(Model m, JsonArray? attributes)
    {
        var all = new JsonObject();
        foreach (var (name, def) in m.Fields)
        {
            var f = new JsonObject { ["string"] = def![0]!.DeepClone(), ["type"] = def[1]!.DeepClone(), ["store"] = name != "display_name" };
            if (m.Relation(name) is { } rel) f["relation"] = rel;
            if (def.AsArray().Count > 2 && def[2] is JsonArray sel) f["selection"] = sel.DeepClone();
            if (def.AsArray().Count > 3) f["relation_field"] = def[3]!.DeepClone();
            if (attributes is not null)
                foreach (var k in f.Select(kv => kv.Key).ToList().Where(k => !attributes.Any(x => Str(x) == k)))
                    f.Remove(k);
            all[name] = f;
        }
        return all;
    }

    /// <summary>Rows (of the model, else those given) matching a domain of [path, operator, value]
    /// terms, all of which must hold; a dotted path holds when one of the records it reaches does.</summary>
    internal List<JsonObject> Search(Model m, JsonArray domain, IEnumerable<JsonObject>? of = null)
    {
        var rows = of ?? m.Rows;
        foreach (var term in domain)
        {
            if (term is not JsonArray { Count: 3 } t)
                throw new OdooError("builtins.ValueError", $"Invalid leaf {term?.ToJsonString()}");
            string op = Str(t[1]);
            var path = Str(t[0]).Split('.');
            var value = t[2];
            Func<JsonNode?, bool> test = op switch
            {
                "=" => v => Eq(v, value),
                "!=" => v => !Eq(v, value),
                "in" => v => value!.AsArray().Any(x => Eq(v, x)),
                "not in" => v => !value!.AsArray().Any(x => Eq(v, x)),
                "<" or ">" or "<=" or ">=" => v => NodeOrder.Instance.Compare(v ?? 0, value) is var c
                    && op switch { "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 },
                _ => throw new OdooError("builtins.ValueError", $"Invalid domain operator '{op}'"),
            };
            // The records a path reaches from a row: each relation on the way followed.
            var (last, reach) = (m, (Func<JsonObject, List<JsonObject>>)(r => [r]));
            foreach (var f in path[..^1])
            {
                Need(last, f);
                var (from, step) = (last, reach);
                last = models[last.Relation(f) ?? throw new OdooError("builtins.ValueError", $"Invalid field '{Str(t[0])}' on model '{m.Name}'")];
                reach = r => Related(from, step(r), f);
            }
            Need(last, path[^1]);
            rows = [.. rows.Where(r => reach(r) is { Count: > 0 } end ? end.Any(e => test(e[path[^1]])) : test(null))];
        }
        return [.. rows];
    }

    /// <summary>"field [asc|desc], ..." as Odoo's order; without one, by id.</summary>
    private static IEnumerable<JsonObject> Order(List<JsonObject> rows, JsonNode? order)
    {
        IOrderedEnumerable<JsonObject> sorted = rows.OrderBy(_ => 0);
        foreach (var term in (order is null ? "id" : Str(order)).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string f = parts[0];
            sorted = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? sorted.ThenByDescending(r => r[f], NodeOrder.Instance)
                : sorted.ThenBy(r => r[f], NodeOrder.Instance);
        }
        return sorted;
    }

    private sealed class NodeOrder : IComparer<JsonNode?>
    {
        public static readonly NodeOrder Instance = new();
        public int Compare(JsonNode? a, JsonNode? b) =>
            Num(a) is { } x && Num(b) is { } y ? x.CompareTo(y) : string.CompareOrdinal(Str(a), Str(b));
    }

    private JsonArray Read(Model m, IEnumerable<JsonObject> rows, JsonArray? fields)
    {
        var names = fields is { Count: > 0 } ? fields.Select(Str).ToList() : [.. m.Fields.Select(kv => kv.Key)];
        names.ForEach(f => Need(m, f));
        return new JsonArray([.. rows.Select(r =>
        {
            var o = new JsonObject { ["id"] = Model.Id(r) };
            foreach (var f in names) o[f] = Out(m, r, f);
            return o;
        })]);
    }

    /// <summary>A field's value as Odoo reads it: many2one as [id, name], x2many as ids, empty as false.</summary>
    private JsonNode? Out(Model m, JsonObject row, string f)
    {
        if (f == "display_name") return Display(m, row);
        return m.Type(f) switch
        {
            "many2one" => Num(row[f]) is { } id && models[m.Relation(f)!].Rows.FirstOrDefault(r => Model.Id(r) == id) is { } t
                ? new JsonArray((int)id, Display(models[m.Relation(f)!], t)) : false,
            "one2many" or "many2many" => new JsonArray([.. Related(m, [row], f).Select(r => (JsonNode)Model.Id(r))]),
            "integer" or "float" or "monetary" => row[f]?.DeepClone() ?? 0,
            _ => row[f] is null || Str(row[f]) == "" ? false : row[f]!.DeepClone(),
        };
    }

    /// <summary>The records a relational field leads to from the given rows.</summary>
    private List<JsonObject> Related(Model m, IEnumerable<JsonObject> rows, string f)
    {
        var target = models[m.Relation(f)!];
        return m.Type(f) == "one2many"
            ? [.. rows.SelectMany(r => target.Rows.Where(t => Eq(t[m.Fields[f]![3]!.GetValue<string>()], r["id"])))]
            : [.. rows.SelectMany(r => target.Rows.Where(t => r[f] is JsonArray ids ? ids.Any(id => Eq(t["id"], id)) : Eq(t["id"], r[f])))];
    }

    private static string Display(Model m, JsonObject row) =>
        row["name"] is JsonValue n ? Str(n) : $"{m.Name},{Model.Id(row)}";

    private static bool Unlink(Model m, List<int> ids)
    {
        m.Rows.RemoveAll(r => ids.Contains(Model.Id(r)));
        return true;
    }

    private static bool Write(Model m, List<int> ids, JsonObject values)
    {
        foreach (var (f, _) in values) Need(m, f);
        foreach (var row in ids.Select(id => Row(m, id)))
            foreach (var (f, v) in values)
                row[f] = v is JsonValue b && b.TryGetValue<bool>(out var on) && !on ? null : v?.DeepClone();
        return true;
    }

    // ---------- values ----------

    /// <summary>Equal as Odoo compares in a domain: missing and false alike, numbers by value.</summary>
    private static bool Eq(JsonNode? a, JsonNode? b)
    {
        static bool Empty(JsonNode? n) => n is null || (n is JsonValue v && v.TryGetValue<bool>(out var x) && !x);
        if (Empty(a) || Empty(b)) return Empty(a) && Empty(b);
        return Num(a) is { } x && Num(b) is { } y ? x == y : a!.ToJsonString() == b!.ToJsonString();
    }

    /// <summary>A number, whether read from JSON or set in code (whose JsonValue converts to no other type).</summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : null;

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

    /// <summary>A value as text: numbers of money and floats with two decimals, relations by their names.</summary>
    private static string Text(JsonNode? value, string type, string? format = null)
    {
        var n = Num(value);
        return (value, type, format) switch
        {
            (null, _, _) => "",
            (JsonValue v, _, _) when v.TryGetValue<bool>(out var b) => b ? "True" : "",
            (JsonArray a, "many2one", _) => Str(a[1]),
            (_, "html", _) => Regex.Replace(Str(value), "<[^>]+>", " ").Trim(),
            _ when n is not null && format?.StartsWith("number:") == true =>
                n.Value.ToString("N" + format[7..], CultureInfo.InvariantCulture),
            _ when n is not null && (format == "money" || type is "monetary" or "float") => n.Value.ToString("N2", CultureInfo.InvariantCulture),
            _ => Str(value),
        };
    }

    private static readonly Regex PathRx = new(@"^[a-z_]\w*(\.[a-z_]\w*)*$");

    /// <summary>
    /// A dotted path such as o.partner_id.name followed from the records bound to its first name:
    /// every further name must be a field of the model reached so far (else Odoo's ValueError),
    /// a relation leads on to its records. Null when the expression is no such path, or names no
    /// variable. Without records the path is only checked.
    /// </summary>
    private (Model? Model, List<JsonObject> Rows, JsonNode? Value, string Type)? Follow(string expr, Dictionary<string, (Model, List<JsonObject>)> vars)
    {
        var names = expr.Trim().Split('.');
        if (!PathRx.IsMatch(expr.Trim()) || !vars.TryGetValue(names[0], out var start)) return null;
        (Model? m, List<JsonObject> rows) = start;
        JsonNode? value = null;
        string type = "many2one";
        foreach (var f in names.Skip(1))
        {
            if (m is null) throw new OdooError("builtins.AttributeError", $"'{type}' object has no attribute '{f}'");
            Need(m, f);
            type = f == "display_name" ? "char" : m.Type(f);
            value = rows.Count > 0 ? Out(m, rows[0], f) : null;
            var rel = f == "display_name" ? null : m.Relation(f);
            rows = rel is null ? [] : Related(m, rows, f);
            m = rel is null ? null : models[rel];
        }
        return (m, rows, value, type);
    }

    /// <summary>A followed path as text; a relation of many records gives their names.</summary>
    private static string Text((Model? Model, List<JsonObject> Rows, JsonNode? Value, string Type) v, string? format = null) =>
        v.Model is { } m && v.Type is "one2many" or "many2many"
            ? string.Join(", ", v.Rows.Select(r => Display(m, r)))
            : Text(v.Value, v.Type, format);
}
