using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalroRio;

/// <summary>
/// One JSON configuration for everything the app persists, so a design or a
/// settings file written today reads back inside a test with byte-identical
/// meaning. Enums are strings: an integer would silently change meaning if we
/// ever reorder one, and these files outlive the build that made them.
/// </summary>
internal static class Json
{
    /// <summary>
    /// Treat this instance as fixed. System.Text.Json locks an options object once it has been
    /// used, so later changes to it throw.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Designs contain Thai text; never escape it to \u0E01 in the shared folder.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };
}
