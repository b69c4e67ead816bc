// Stands in for Odoo's evaluation of a report's Python expressions: IronPython over the data
// file's records, with the names a garnotra_report report gets (o, docs, line, sub, copy_label,
// res_company, user, ob).
using System.Collections;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Globalization;
using System.Text.Json.Nodes;
using IronPython.Runtime.Operations;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace GalroRio.Stubs;

/// <summary>A recordset as the report's Python sees it: a field gives the value of its one record
/// (False or 0 on none, an error on several), a relation the records it leads to; mapped, filtered,
/// len, iteration, truthiness and == as in Odoo.</summary>
public sealed class Records : DynamicObject, IEnumerable<object>
{
    private readonly Odoo odoo;
    internal Model Model { get; }
    internal List<JsonObject> Rows { get; }

    internal Records(Odoo odoo, Model model, IEnumerable<JsonObject> rows) =>
        (this.odoo, Model, Rows) = (odoo, model, [.. rows.Distinct()]);

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        result = odoo.Field(this, binder.Name);
        return true;
    }

    /// <summary>A dotted path's values (the records reached, for a relation) or a function's results.</summary>
    public object mapped(string path)
    {
        var names = path.Split('.');
        var last = names[..^1].Aggregate(this, (r, f) => (Records)odoo.Field(r, f));
        // A relation leads on to the records it reaches; any other field gives a list of its values.
        if (odoo.Field(new Records(odoo, last.Model, []), names[^1]) is Records) return odoo.Field(last, names[^1]);
        return PythonOps.MakeListNoCopy([.. last.Select(r => odoo.Field((Records)r, names[^1]))]);
    }

    public object mapped(Func<object, object> f) => PythonOps.MakeListNoCopy([.. this.Select(f)]);

    public Records filtered(Func<object, object> f) => new(odoo, Model, this.Where(r => PythonOps.IsTrue(f(r))).Select(r => ((Records)r).Rows[0]));

    public Records filtered(string path) => filtered(r => ((Records)r).mapped(path));

    public int __len__() => Rows.Count;

    public bool __bool__() => Rows.Count > 0;

    public IEnumerator<object> GetEnumerator() => Rows.Select(r => (object)new Records(odoo, Model, [r])).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override bool Equals(object? other) => other is Records r && r.Model == Model && r.Rows.SequenceEqual(Rows);

    public override int GetHashCode() => Model.Name.GetHashCode();

    public override string ToString() => $"{Model.Name}({string.Concat(Rows.Select(r => Model.Id(r) + ","))})";
}

/// <summary>The module's helpers a report calls as ob.</summary>
public sealed class Helpers
{
    private readonly Odoo odoo;
    internal Helpers(Odoo odoo) => this.odoo = odoo;

    public string now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>The sum, count, average, greatest or least of a field over the lines of a field
    /// ('__docs__': the records themselves) that match the domain.</summary>
    public object total(Records records, string field, object domain, string? lineField, string op)
    {
        var lines = field == "__docs__" ? records : (Records)odoo.Field(records, field);
        var rows = odoo.Search(lines.Model, (JsonArray)Odoo.Json(domain)!, lines.Rows);
        if (op == "count") return rows.Count;
        var v = rows.Select(r => Convert.ToDouble(odoo.Field(new Records(odoo, lines.Model, [r]), lineField!), CultureInfo.InvariantCulture)).DefaultIfEmpty();
        return op switch { "avg" => v.Average(), "max" => v.Max(), "min" => v.Min(), _ => v.Sum() };
    }
}

internal sealed partial class Odoo
{
    private static readonly ScriptEngine Engine = IronPython.Hosting.Python.CreateEngine();
    private static readonly ConcurrentDictionary<string, CompiledCode> Compiled = new();

    /// <summary>A field of a recordset as Python sees it (see Records).</summary>
    internal object Field(Records r, string f)
    {
        if (f == "id") return r.Rows.Count == 0 ? false : Model.Id(Single(r));
        Need(r.Model, f);
        if (f != "display_name" && r.Model.Relation(f) is { } rel) return new Records(this, models[rel], Related(r.Model, r.Rows, f));
        var row = r.Rows.Count == 0 ? [] : Single(r);
        return f == "display_name" ? Display(r.Model, row) : r.Model.Type(f) switch
        {
            "integer" => (int)(Num(row[f]) ?? 0),
            "float" or "monetary" => Num(row[f]) ?? 0.0,
            "boolean" => Eq(row[f], true),
            "html" when row[f] is not null => Text(row[f], "html"),
            _ => row[f] is JsonValue v && v.TryGetValue<string>(out var s) && s != "" ? s : false,
        };
    }

    private static JsonObject Single(Records r) => r.Rows.Count == 1 ? r.Rows[0]
        : throw new OdooError("builtins.ValueError", $"Expected singleton: {r}");

    internal Records Of(Model m, IEnumerable<JsonObject> rows) => new(this, m, rows);

    /// <summary>The names every expression of a report gets, and those given.</summary>
    private Dictionary<string, object?> Names(int uid, params (string, object?)[] more)
    {
        var user = Row(models["res.users"], uid);
        var names = new Dictionary<string, object?>
        {
            ["user"] = Of(models["res.users"], [user]),
            ["res_company"] = Of(models["res.company"], [Row(models["res.company"], (int)(Num(user["company_id"]) ?? 1))]),
            ["ob"] = new Helpers(this), ["copy_label"] = "",
        };
        foreach (var (k, v) in more) names[k] = v;
        return names;
    }

    /// <summary>An expression's value; any Python error is Odoo's error. On no record (nothing to
    /// print) only an unknown field is an error, any other gives nothing.</summary>
    private static object? Eval(string expr, Dictionary<string, object?> names, bool bare = false)
    {
        try
        {
            var scope = Engine.CreateScope();
            foreach (var (k, v) in names) scope.SetVariable(k, v);
            return Compiled.GetOrAdd(expr, e => Engine.CreateScriptSourceFromString(e, SourceCodeKind.Expression).Compile()).Execute(scope);
        }
        catch (OdooError e) when (!bare || e.Message.StartsWith("Invalid field")) { throw; }
        catch (Exception e) when (!bare && e is not OdooError)
        {
            Engine.GetService<ExceptionOperations>().GetExceptionMessage(e, out _, out var name);
            throw new OdooError("builtins." + name, e.Message);
        }
        catch (Exception) { return null; }
    }

    /// <summary>A value as the report prints it: False and None as nothing, records by their names,
    /// numbers in the item's format (floats with two decimals by default).</summary>
    private static string Show(object? v, string? format = null) => v switch
    {
        null or false => "",
        true => "True",
        Records r => string.Join(", ", r.Rows.Select(row => Display(r.Model, row))),
        string s => s,
        double or int or long => Text(JsonValue.Create(Convert.ToDouble(v, CultureInfo.InvariantCulture)),
            v is double ? "float" : "integer", format),
        _ => PythonOps.ToString(v),
    };

    /// <summary>A Python value (a domain) as JSON.</summary>
    internal static JsonNode? Json(object? v) => v switch
    {
        null => null,
        string s => s,
        bool b => b,
        int i => i,
        double d => d,
        IEnumerable e => new JsonArray([.. e.Cast<object?>().Select(Json)]),
        _ => PythonOps.ToString(v),
    };
}
