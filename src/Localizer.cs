using System.Windows.Markup;

namespace GalroRio;

/// <summary>
/// The application's language, and the one place a string becomes displayable.
/// Thai stays the source language, so an untranslated string degrades to Thai
/// rather than to a blank.
/// </summary>
public static class L
{
    /// <summary>
    /// The table is built on first lookup or Count, so Thai runs normally never build it.
    /// </summary>
    static Dictionary<string, string>? table;
    public static bool English { get; private set; }

    /// <summary>
    /// The match is exact and case-sensitive: anything other than "en", including "EN", means Thai.
    /// </summary>
    public static void Init(string language) => English = language == "en";

    /// <summary>Translate a Thai string. Unknown text passes through unchanged.</summary>
    public static string T(string thai)
    {
        if (!English || string.IsNullOrEmpty(thai)) return thai;
        return Table.TryGetValue(thai, out var en) ? en : thai;
    }

    /// <summary>
    /// A Thai key and its English value must carry the same {n} placeholders. Numbers and dates are
    /// formatted in the current culture.
    /// </summary>
    public static string F(string thai, params object?[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, T(thai), args);

    /// <summary>The catalogue, for tests that assert full coverage.</summary>
    public static int Count => Table.Count;

    static Dictionary<string, string> Table => table ??= Build();

    // Reflection over EnglishStrings: adding a group is one more `static (string, string)[] X`
    // field there, with no registration step to forget.
    static Dictionary<string, string> Build()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every static field of EnglishStrings whose value is a (string, string)[] is collected,
        // and fields of any other type are skipped. Keys match ordinally, so spacing and
        // punctuation must be exact.
        foreach (var f in typeof(EnglishStrings).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            if (f.GetValue(null) is (string, string)[] pairs)
                foreach (var (th, en) in pairs)
                    d[th] = en;   // last wins, so a group may deliberately restate a term
        return d;
    }

    /// <summary>True when the text holds any character of the Thai block.</summary>
    public static bool HasThai(string s) => s.Any(c => c >= 0x0E00 && c <= 0x0E7F);
}

/// <summary>
/// <c>{i:Tr 'บันทึก'}</c> — resolves per construction, so a refilled item's string
/// is always current.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string text) => Text = text;
    public string Text { get; set; }
    /// <summary>
    /// The text is resolved each time the markup is loaded. The language is fixed for the process,
    /// which is why switching it restarts the app.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
}
