/*
 * Attach links a TextBox to a popup list of Odoo fields. Typing while the box is focused, or
 * pressing Ctrl+Space, runs open, which uses Context to split the text before the caret into a
 * model expression and a partial name. open then asks fieldsAt for that expression's fields, then
 * filters, ranks and shows them. Arrow keys move the selection; Enter, Tab or a double click calls
 * accept, which replaces the partial with the chosen name; Escape, or focus leaving for anywhere
 * but the list, closes the popup. The captured locals version and partial are shared by these
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GalroRio.Data;

namespace GalroRio.Views;

/// Odoo QWeb field completion for report expressions: suggestions appear while
/// typing after a dot, or on Ctrl+Space.
internal static class Completion
{
    public static void Attach(TextBox box, Func<string, Task<List<OdooField>?>> fieldsAt)
    {
        var list = new ListBox
        {
            MaxHeight = 240, MinWidth = 280, BorderThickness = new Thickness(0),
        };
        var popup = new Popup
        {
            PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Child = list, Background = Ui.Res("PanelBrush"),
                BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(1),
            },
        };
        // Each open takes a new number, and a lookup that finishes after a newer one has started
        // is dropped, so a slow reply cannot overwrite newer suggestions.
        int version = 0;
        // The prefix behind the current list, which accept uses to know how many characters before
        // the caret to replace.
        string partial = "";

        void accept()
        {
            if (list.SelectedItem is not ListBoxItem { Tag: OdooField f }) return;
            int at = box.CaretIndex;
            // For example, with text "object.par" and the caret at 10, partial is "par", start is
            // 7, and picking partner_id yields "object.partner_id" with the caret after it.
            int start = at - partial.Length;   // the typed prefix after the last "."
            box.Text = box.Text[..start] + f.Name + box.Text[at..];
            box.CaretIndex = start + f.Name.Length;
            popup.IsOpen = false;
        }

        async Task open()
        {
            int mine = ++version;
            (string? model, string typed) = Context(box.Text, box.CaretIndex);
            // No dot before the caret means there is no field path to complete, so the popup
            // closes.
            if (model == null) { popup.IsOpen = false; return; }
            List<OdooField>? fields = await fieldsAt(model);
            if (mine != version || fields == null) return;   // superseded / no schema
            partial = typed;
            // Keeps fields whose name or label contains the prefix, ordered with names starting
            // with it first (false sorts before true), then alphabetically, up to 80 of them.
            IEnumerable<OdooField> shown = fields
                .Where(f => typed.Length == 0 || f.Name.Contains(typed, StringComparison.OrdinalIgnoreCase)
                         || f.Label.Contains(typed, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => !f.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ThenBy(f => f.Name).Take(80);
            list.Items.Clear();
            foreach (OdooField f in shown)
                list.Items.Add(new ListBoxItem
                {
                    Content = $"{f.Name}   {f.Label}   ({f.Type}{(f.Relation != null ? " → " + f.Relation : "")})",
                    Tag = f,
                });
            if (list.Items.Count == 0) { popup.IsOpen = false; return; }
            list.SelectedIndex = 0;
            // Opens only if the box still has focus, since focus may have moved during the await.
            popup.IsOpen = box.IsKeyboardFocused;
        }

        box.TextChanged += (_, _) => { if (box.IsKeyboardFocused) _ = open(); };
        box.PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Space is marked handled so no space is typed.
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control) { _ = open(); e.Handled = true; return; }
            if (!popup.IsOpen) return;
            switch (e.Key)
            {
                // Clamped so the selection stops at the last item instead of moving past it.
                case Key.Down: list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1);
                    list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
                case Key.Up: list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1);
                    list.ScrollIntoView(list.SelectedItem); e.Handled = true; break;
                // Tab is consumed only while the popup is open, so it picks a field instead of
                // moving focus.
                case Key.Enter: case Key.Tab: accept(); e.Handled = true; break;
                case Key.Escape: popup.IsOpen = false; e.Handled = true; break;
            }
        };
        box.LostKeyboardFocus += (_, e) =>
        {
            // Focus moving into the list keeps the popup open so the mouse can pick an item.
            if (e.NewFocus is not DependencyObject d || !list.IsAncestorOf(d)) popup.IsOpen = false;
        };
        list.MouseDoubleClick += (_, _) => { accept(); box.Focus(); };
    }

    /// The expression path before the last dot at the cursor (`object.order_line.`
    /// → `object.order_line`) and the partial field name being typed.
    public static (string? Model, string Partial) Context(string text, int caret)
    {
        // Walks back from the caret over letters, digits, dots and underscores. For example,
        // "${object.order_line.pro" stops after "{", giving ("object.order_line", "pro"). Text
        // with no dot, or whose only dot comes first as in ".name", gives no model.
        int start = caret;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '.' || text[start - 1] == '_')) start--;
        string expr = text[start..caret];
        int dot = expr.LastIndexOf('.');
        return dot <= 0 ? (null, "") : (expr[..dot], expr[(dot + 1)..]);
    }
}
