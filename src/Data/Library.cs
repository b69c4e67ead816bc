/*
 * Loads the report template list from the server and caches the last good response in
 * library.json. GetAsync downloads the list and parses it once to check it before it may be
 * cached; when the download fails it reads the cached text instead. Whichever text it ends with
 * goes through Parse, which drops templates that need a newer program and skips malformed ones one
 * at a time.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalroRio.Data;

/// <summary>A template from the library.</summary>
internal sealed record LibraryTemplate(string Key, string Name, string NameEn, string Model, string MinApp, bool Bundled,
    GalroRio.Model.ReportDesign Design);

internal static class Library
{
    private const string DefaultUrl = "https://reports.example/web/content/obrd.template_library";

    public static string Url
    {
        get
        {
            // A non-empty OBRD_LIBRARY_URL environment variable overrides the built-in address; an
            // empty value counts as unset.
            var url = Environment.GetEnvironmentVariable("OBRD_LIBRARY_URL");
            return string.IsNullOrEmpty(url) ? DefaultUrl : url;
        }
    }

    /// <summary>
    /// Fetches the library from the server and caches it; when the server can't be reached, the
    /// cache counts. <c>Online</c> says whether the list came fresh from the server.
    /// </summary>
    public static async Task<(List<LibraryTemplate> Items, bool Online)> GetAsync(CancellationToken ct = default)
    {
        var cache = Paths.Of("library.json");
        string? json = null;
        var online = false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            json = await http.GetStringAsync(Url, ct);
            // This parse only checks the body. Text that isn't JSON throws before online is set
            // and before the cache can be overwritten. The list that is returned is parsed again
            // below.
            Parse(json);
            online = true;
            await File.WriteAllTextAsync(cache, json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            Log.Error("template library", ex);
            // Only a failed download falls back to the cache; a fresh list that can't be cached
            // is kept.
            if (!online) json = File.Exists(cache) ? await File.ReadAllTextAsync(cache, ct) : null;
        }
        return (json == null ? new List<LibraryTemplate>() : Parse(json), online);
    }

    /// <summary>Templates that ask for a newer program version are skipped; so are broken ones.</summary>
    public static List<LibraryTemplate> Parse(string json)
    {
        var list = new List<LibraryTemplate>();
        // Only the part before the first '-' is compared, so a program version of 1.4.0-beta
        // counts as 1.4.0.
        var app = Version.Parse(App.Version.Split('-')[0]);
        // If templates is missing or is not an array, the result is an empty list.
        var templates = JsonNode.Parse(json)?["templates"] as JsonArray ?? new JsonArray();
        foreach (var t in templates)
        {
            try
            {
                var minApp = t?["min_app"]?.GetValue<string>() ?? "1.0.0";
                // With the program at 1.4.0, a min_app of 1.5.0 is skipped and 1.4.0 is kept. A
                // min_app that doesn't parse as a version is also kept.
                if (Version.TryParse(minApp, out var min) && min > app) continue;
                var design = GalroRio.Model.ReportDesign.FromJson(t!["design"]!.ToJsonString());
                // A missing key, name or design throws, so the entry is logged and skipped. A
                // missing model falls back to the design's own model.
                list.Add(new LibraryTemplate(t["key"]!.GetValue<string>(), t["name"]!.GetValue<string>(),
                    t["name_en"]?.GetValue<string>() ?? "", t["model"]?.GetValue<string>() ?? design.Model, minApp,
                    t["bundled"]?.GetValue<bool>() ?? false, design));
            }
            catch (Exception ex)
            {
                Log.Error("library template", ex);
            }
        }
        return list;
    }
}
