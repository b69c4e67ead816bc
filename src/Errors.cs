using System.Text.Json;
using GalroRio.Data;

namespace GalroRio;

/// Turns an exception into a message fit for the user.
internal static class Errors
{
    /// <summary>
    /// Unrecognised exceptions show their raw message; user and cancellation cases get no prefix.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        UserException => ex.Message,
        OdooException odoo => L.F("Odoo แจ้งว่า: {0}", odoo.Message),
        OperationCanceledException => L.T("ยกเลิกแล้ว"),
        JsonException json => L.F("ไฟล์แบบรายงานไม่ถูกต้อง: {0}", json.Message),
        _ => ex.Message,
    };
}
