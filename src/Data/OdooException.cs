namespace GalroRio.Data;

/// <summary>
/// Thrown when the Odoo JSON-RPC response contains an `error` object. Carries
/// Odoo's own short-form exception name (Name) and full traceback (Debug)
/// alongside the human-readable message field.
/// </summary>
internal sealed class OdooException : Exception
{
    /// <summary>
    /// Message, name and debug are stored as given, without null checks.
    /// </summary>
    public OdooException(string message, string name, string debug)
        : base(message)
    {
        Name = name;
        Debug = debug;
    }

    public string Name { get; }
    public string Debug { get; }
}
