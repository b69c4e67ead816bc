// Stands in for the three servers the designer talks to, on one HttpListener: Odoo with the
// garnotra_report module (/jsonrpc, /web/database/list), the vendor's licence server
// (/api/software/v1/...) and the online template library (/library.json).
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalroRio.Stubs;

/// <summary>
/// One listener serving all stand-ins. Requests are answered one at a time, so the Odoo state
/// needs no locking. Each instance starts from the data files afresh.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Odoo odoo;

    /// <summary>The base address, ending in a slash.</summary>
    public string Url { get; }

    private StubServer(string url, int odooMajor, bool module)
    {
        Url = url.TrimEnd('/') + "/";
        odoo = new Odoo(odooMajor, module);
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = LoopAsync();
    }

    /// <summary>Starts the stand-ins at <paramref name="url"/>, as Odoo <paramref name="odooMajor"/>.0,
    /// with or without the garnotra_report module installed.</summary>
    public static StubServer Start(string url, int odooMajor = 18, bool module = true) => new(url, odooMajor, module);

    /// <summary>Starts them on a free loopback port, for tests.</summary>
    public static StubServer StartOnFreePort(int odooMajor = 18, bool module = true)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return Start($"http://127.0.0.1:{port}/", odooMajor, module);
    }

    public void Dispose() => listener.Close();

    private async Task LoopAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { Answer(ctx); }
            catch (Exception e) { Send(ctx.Response, 500, "text/plain", e.Message); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        JsonObject? Body() => body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null;
        JsonNode? answer = path switch
        {
            "/jsonrpc" or "/web/database/list" when ctx.Request.HttpMethod == "POST" => odoo.Answer(path, Body() ?? []),
            _ when path.StartsWith(Licence.Prefix) && ctx.Request.HttpMethod == "POST" => Licence.Answer(path[Licence.Prefix.Length..], Body()),
            "/library.json" => Library(),
            _ => null,
        };
        if (answer is null) Send(ctx.Response, 404, "text/plain", "not found: " + path);
        else Send(ctx.Response, 200, "application/json", answer.ToJsonString(JsonOut));
    }

    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static void Send(HttpListenerResponse res, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = type + "; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    /// <summary>The library file, its bundled entries first: the designer's own template files
    /// (embedded from its source as Templates/KEY.obrd), each under its key and name.</summary>
    private static JsonObject Library()
    {
        var library = JsonNode.Parse(Resource("library.json"))!.AsObject();
        var bundled = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith("Templates/")).Order().Select(n =>
        {
            var design = JsonNode.Parse(Resource(n))!;
            return (JsonNode)new JsonObject
            {
                ["key"] = Path.GetFileNameWithoutExtension(n), ["name"] = design["name"]!.DeepClone(),
                ["model"] = design["model"]!.DeepClone(), ["bundled"] = true, ["design"] = design,
            };
        });
        library["templates"] = new JsonArray([.. bundled, .. library["templates"]!.AsArray().Select(t => t!.DeepClone())]);
        return library;
    }

    /// <summary>A data file embedded in this assembly, by its file name.</summary>
    internal static string Resource(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        return new StreamReader(s).ReadToEnd();
    }
}
