using System.Xml;
using System.Xml.Linq;

namespace GalroRio.Data;

/// <summary>
/// Read-only view of one t-* node of a template, shown in the
/// Template Editor's Outline tab.
///
/// The ownText accessor matters for the editor: it surfaces the
/// node's first direct text child inline.
/// </summary>
internal sealed record OutlineNode(
    int Depth,
    string Tag,
    string Label,
    string XPath,
    Dictionary<string, string> Attrs,
    string Xml,
    int Children,
    bool HasElse)
{
    public string? OwnText
    {
        get
        {
            // Any t-field/t-out/t-esc/t-raw returns null.
            foreach (string key in Attrs.Keys)
            {
                if (key == "t-field" || key == "t-out" || key == "t-esc" || key == "t-raw")
                    return null;
            }
            if (Xml.Length == 0) return null;
            string? found;
            try
            {
                // Whitespace is preserved so a leading text node made only of spaces is still the
                // first text child; it then trims to empty and yields null.
                var doc = XElement.Parse(Xml, LoadOptions.PreserveWhitespace);
                // Only the first direct text node counts.
                found = doc.Nodes().OfType<XText>().FirstOrDefault()?.Value.Trim();
            }
            catch (XmlException)
            {
                // Malformed Xml shows as no own text instead of failing the outline.
                found = null;
            }
            // Whitespace-only or empty text counts as no text, so callers never see an empty
            // string.
            return found is { Length: > 0 } ? found : null;
        }
    }
}
