/*
 * Shows a modal list of items, filtered live by a search box, and returns the chosen item or null.
 * Filter rebuilds the list from a one-time snapshot of the items on every text change and selects
 * the first match. Double-click and the choose button both read the selected row's Tag and pass it
 * to Choose, which stores the result and closes; cancelling or closing the window leaves null.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalroRio.Views;

/// <summary>
/// A filterable list to pick one item from – a field, a template, a document model, a version or a
/// stored design. Double-click or press the choose button to pick; the arrow keys move through the list while
/// typing in the search box.
/// </summary>
internal static class Picker
{
    /// <summary>null when cancelled.</summary>
    public static T? Show<T>(string title, string prompt, IEnumerable<T> items,
        Func<T, string> text, Func<T, string>? sub = null, string? select = null) where T : class
    {
        var dlg = Ui.Dialog(title, out var body, out var buttons, 560);
        body.Children.Add(new TextBlock { Text = prompt, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 0, 0, 8) });
        var search = new TextBox { Style = Ui.Style("Field") };
        AutomationProperties.SetAutomationId(search, "PickerSearch");
        body.Children.Add(search);

        var list = new ListBox { Height = 340, Margin = new(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(list, "PickerList");
        body.Children.Add(list);

        // The items are enumerated once here, so each keystroke's Filter works on the same list
        // and never re-enumerates a lazy sequence.
        var all = items.ToList();
        void Filter()
        {
            list.Items.Clear();
            var q = search.Text.Trim();
            foreach (var it in all)
            {
                var t = text(it);
                var s = sub?.Invoke(it) ?? "";
                // An empty query keeps every item; otherwise a row stays if either its main or
                // secondary text contains the query, ignoring case, e.g. "inv" keeps "Invoice".
                if (q.Length > 0 && !t.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    && !s.Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
                var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                stack.Children.Add(new TextBlock { Text = t });
                if (s.Length > 0)
                    stack.Children.Add(new TextBlock
                    {
                        Text = "   " + s, Foreground = Ui.Res("MutedBrush"),
                        FontFamily = Ui.Mono, FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                list.Items.Add(new ListBoxItem { Content = stack, Tag = it });
            }
            // Preselecting the first match lets the choose button pick it without any click in the
            // list.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        search.TextChanged += (_, _) => Filter();
        search.Text = select ?? "";
        // With no preset selection the text stays empty and TextChanged does not fire, so this
        // call makes sure the list is filled.
        Filter();

        T? result = null;
        void Choose(T? it)
        {
            result = it;
            dlg.Close();
        }
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: T it }) Choose(it);
        };
        search.PreviewKeyDown += (_, e) =>
        {
            // Down stops at the last row and Up at the first; marking the key handled keeps the
            // caret in the search box from moving.
            if (e.Key == Key.Down && list.Items.Count > 0) { list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1); e.Handled = true; }
            else if (e.Key == Key.Up && list.SelectedIndex > 0) { list.SelectedIndex--; e.Handled = true; }
        };
        buttons.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => dlg.Close()));
        buttons.Children.Add(Ui.DialogButton(L.T("เลือก"), true, (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: T it }) Choose(it);
        }, "PickerOk"));
        dlg.Loaded += (_, _) => search.Focus();
        dlg.ShowDialog();
        return result;
    }
}
