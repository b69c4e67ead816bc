using System.Security.Cryptography;
using System.Text;

namespace GalroRio;

/// <summary>
/// Credential sealing for anything we write to disk. DPAPI scopes the ciphertext
/// to this user on this machine, so a copied settings file — or a support bundle —
/// does not hand over Odoo access. Never the plaintext, never the registry.
/// </summary>
internal static class Secret
{
    // Fixed but app-specific entropy: defeats casual same-user extraction
    // without needing a keyring we cannot rely on a retail Windows machine having.
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarnoTra.Report.v1");

    /// <summary>
    /// Null and empty both seal to null, so an empty password is stored as no password.
    /// </summary>
    public static string? Seal(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return null;
        // The sealed bytes are Base64 encoded so they fit in a JSON string.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
    }

    public static string? Open(string? sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return null;
        try
        {
            // The entropy must be the same one Seal used. Changing it makes every stored
            // credential come back as null here.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedText), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // A settings file copied from another machine or user: treat as absent,
            // never as an exception the user sees. They simply re-enter the key once.
            return null;
        }
    }
}
