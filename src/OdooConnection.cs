using System.Text.Json.Serialization;

namespace GalroRio;

/// <summary>
/// A saved Odoo connection profile. The password is kept only sealed (Secret), and only when the
/// user asked to keep it.
/// </summary>
internal sealed class OdooConnection
{
    public string Url { get; set; } = "";
    public string Database { get; set; } = "";
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SealedPassword { get; set; }

    /// <summary>What the lists show and LastConnection stores: the name, else the URL and database.</summary>
    [JsonIgnore]
    public string Title => Name.Length > 0 ? Name : $"{Url} ({Database})";
}
