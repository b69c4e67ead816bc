// Stands in for the vendor's licence server (OBRD_LICENSE_SERVER): activation, giving a seat
// back, the background check and the trial are always refused; "latest" names no newer release.
using System.Text.Json.Nodes;

namespace GalroRio.Stubs;

internal static class Licence
{
    public const string Prefix = "/api/software/v1/";

    /// <summary>The answer to one endpoint, or null for a path the server does not have.</summary>
    public static JsonObject? Answer(string endpoint, JsonObject? body) => endpoint switch
    {
        "activate" or "deactivate" or "check" or "trial" => new()
        {
            ["ok"] = false,
            ["error"] = "refused",
            ["message_th"] = $"เซิร์ฟเวอร์ทดสอบไม่รับคำขอ {endpoint}",
            ["message_en"] = $"The test licence server refuses every {endpoint} request.",
        },
        // The release named is the one asking, so no update is ever offered.
        "latest" => new() { ["ok"] = true, ["version"] = body?["version"]?.GetValue<string>() ?? "0.0.0" },
        _ => null,
    };
}
