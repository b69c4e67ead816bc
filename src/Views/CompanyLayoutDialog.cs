/*
 * Loads the current company id and its layout data from Odoo, then builds a modal dialog prefilled
 * from the response's "values" object, with the layout and font choices taken from its "layouts"
 * and "fonts" arrays. Each text field remembers the text it first showed, so Save sends only the
 * fields that changed. A failure while loading shows a warning and opens no dialog. A failure
 * while saving keeps the dialog open with the warning shown over it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using GalroRio.Data;

namespace GalroRio.Views;

/// Configure Document Layout: the report-wide letterhead and colours, written
/// to the company record that the standard reports read from.
internal static class CompanyLayoutDialog
{
    /// <summary>
    /// Returns to its caller at the first await; the dialog appears only after both loads finish.
    /// </summary>
    public static async void Show(OdooClient odoo, Window owner)
    {
        int company;
        JsonObject info;
        try { company = await odoo.CompanyIdAsync(); info = await odoo.CompanyLayoutAsync(company); }
        catch (Exception ex) { Ui.Warn(ex, owner); return; }
        // Missing values leave every box blank, and sendIfEdited then skips every text field
        // because none of their keys exist.
        JsonObject values = info["values"] as JsonObject ?? new JsonObject();

        var w = Ui.Dialog(L.T("รูปแบบเอกสารของบริษัท"), out StackPanel body, out StackPanel buttons, 520);
        // The caller's window replaces the main-window owner chosen by Ui.Dialog.
        w.Owner = owner;
        body.Children.Add(new TextBlock
        {
            Text = L.T("มีผลกับรายงานมาตรฐานทุกใบของบริษัทนี้ (แบบเดียวกับ \"Configure Document Layout\" ใน Odoo)"),
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("MutedBrush"),
        });

        // ---- Layout -----------------------------------------------------
        body.Children.Add(Ui.Label(L.T("แบบหัว/ท้ายกระดาษ")));
        var layout = new ComboBox { Height = 30 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(layout, "CoLayout");
        // Odoo returns a many2one as an [id, name] array; an empty or absent value is not an array
        // and gives 0.
        int currentLayout = (values["external_report_layout_id"] as JsonArray)?[0]!.GetValue<int>() ?? 0;
        if (info["layouts"] is JsonArray layouts) foreach (JsonNode? l in layouts)
        {
            // A layout without a view_id array gets Tag 0, which Save never sends because of the
            // layoutId > 0 check.
            int id = (l?["view_id"] as JsonArray)?[0]!.GetValue<int>() ?? 0;
            var item = new ComboBoxItem { Content = l?["name"]?.GetValue<string>() ?? "?", Tag = id };
            layout.Items.Add(item);
            // If no id matches, nothing is selected and Save leaves the layout unchanged.
            if (id == currentLayout) layout.SelectedItem = item;
        }
        body.Children.Add(layout);

        // ---- Colours ----------------------------------------------------
        TextBox primary = AddField(body, values, L.T("สีหลัก (เช่น #714B67)"), "primary_color", "CoPrimary");
        TextBox secondary = AddField(body, values, L.T("สีรอง"), "secondary_color", "CoSecondary");

        // ---- Font -------------------------------------------------------
        body.Children.Add(Ui.Label(L.T("ฟอนต์ของรายงาน (ภาษาไทยใช้ฟอนต์ไทยสำรองให้อัตโนมัติ)")));
        var font = new ComboBox { Height = 30 };
        string? currentFont = values["font"]?.GetValue<string>();
        if (info["fonts"] is JsonArray fonts) foreach (JsonNode? f in fonts)
        {
            // Each font entry is a [key, label] pair; the label is shown and the key is what gets
            // saved.
            string id = f![0]!.GetValue<string>();
            var item = new ComboBoxItem { Content = f[1]!.GetValue<string>(), Tag = id };
            font.Items.Add(item);
            if (id == currentFont) font.SelectedItem = item;
        }
        body.Children.Add(font);

        TextBox header = AddField(body, values, L.T("ข้อความใต้ชื่อบริษัท (tagline)"), "report_header", "CoHeader");
        TextBox footer = AddField(body, values, L.T("ข้อความท้ายกระดาษ"), "report_footer", "CoFooter");

        buttons.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));
        buttons.Children.Add(Ui.DialogButton(L.T("บันทึก"), true, async (_, _) =>
        {
            var change = new JsonObject();
            // The layout is written only when a positive id other than the loaded one is picked.
            if (layout.SelectedItem is ComboBoxItem pick && pick.Tag is int layoutId && layoutId != currentLayout && layoutId > 0)
                change["external_report_layout_id"] = layoutId;
            void sendIfEdited(string field, TextBox box)
            {
                // Only fields the company record actually has are sent, and only when the box was
                // edited: the box shows the stored text stripped of markup.
                if (!values.ContainsKey(field) || box.Text == (string)box.Tag) return;
                // A cleared box sends false, Odoo's value for an empty field. For example, stored
                // "<p>Thanks</p>" shows as "Thanks" and is left alone unless edited; if edited to
                // "Thanks!", it is saved as plain "Thanks!" and replaces the markup.
                change[field] = box.Text.Trim().Length > 0 ? box.Text.Trim() : (JsonNode)false;
            }
            sendIfEdited("primary_color", primary);
            sendIfEdited("secondary_color", secondary);
            sendIfEdited("report_header", header);
            sendIfEdited("report_footer", footer);
            if (font.SelectedItem is ComboBoxItem fontItem && fontItem.Tag is string fontKey && fontKey != currentFont)
                change["font"] = fontKey;
            // The write is called even when change is empty. The dialog closes only after the
            // write succeeds.
            try { await odoo.WriteCompanyAsync(company, change); w.Close(); }
            catch (Exception ex) { Ui.Warn(ex, w); }
        }, "CoSave"));

        w.ShowDialog();
    }

    /// A labelled text field for the dialog body, prefilled with the field's
    /// current value stripped of markup.
    private static TextBox AddField(StackPanel body, JsonObject values, string label, string field, string id)
    {
        body.Children.Add(Ui.Label(label));
        // A value that is not a string, such as Odoo's false, shows as an empty box.
        string text = values[field] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        // Tags are replaced with spaces so that text split across markup stays separated; an
        // edited value is saved as plain text.
        var box = new TextBox { Text = Regex.Replace(text, "<[^>]+>", " ").Trim(), Style = Ui.Style("Field") };
        // The Tag keeps the displayed text as the baseline that sendIfEdited compares against.
        box.Tag = box.Text;
        System.Windows.Automation.AutomationProperties.SetAutomationId(box, id);
        body.Children.Add(box);
        return box;
    }
}
