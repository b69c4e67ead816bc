/*
 * Builds a searchable tree of Odoo model fields that the user can drag out or double-click, either
 * way yielding a FieldDrag. LoadAsync stores a delegate that maps a model name to its fields, then
 * adds an "o" root for the document model and, if one is given, a "line" root for the line model.
 * Each many2one field gets a placeholder child, which is replaced by the related model's fields
 * the first time it expands, using the same stored delegate. Every field node's Tag holds a
 * FieldDrag with its root and dotted path, and the drag, double-click and filter code all read it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalroRio.Data;

namespace GalroRio.Views;

/// <summary>
/// Lazy field browser for an Odoo model: node → fields → relations click-expand into the related model's fields.
/// Nodes drag out as <see cref="FieldDrag"/> data carrying the path expression.
/// </summary>
internal sealed class FieldTree : DockPanel
{
    private readonly TreeView tree = new() { BorderThickness = new Thickness(0), Background = Brushes.White };
    private readonly TextBox search = new() { Style = Ui.Style("Field"), Margin = new Thickness(8, 6, 8, 6) };
    private readonly TextBlock empty = new() { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(12), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Set by LoadAsync and reused by every lazy expansion; Fill and RootAsync dereference it with
    /// !, so they assume LoadAsync ran with a non-null delegate.
    /// </summary>
    private System.Func<string, System.Threading.Tasks.Task<List<OdooField>>>? fieldsOf;
    /// <summary>
    /// Recorded on preview mouse-down so OnDragMove can apply the system drag threshold from that
    /// point.
    /// </summary>
    private Point dragStart;

    public event System.Action<FieldDrag>? Picked;

    public FieldTree()
    {
        System.Windows.Automation.AutomationProperties.SetAutomationId(tree, "Fields");

        var wrap = new Grid(); // unstyled WPF TextBox has no placeholder built-in; draw one over the empty box
        wrap.Children.Add(search);
        var placeholder = new TextBlock { Text = L.T("ค้นหาฟิลด์…"), Foreground = Ui.Res("MutedBrush"), IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        wrap.Children.Add(placeholder);
        // Every edit reapplies Filter, and the placeholder shows only while the box is empty.
        search.TextChanged += (_, _) => { placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Filter(); };
        DockPanel.SetDock(wrap, Dock.Top); Children.Add(wrap);
        DockPanel.SetDock(empty, Dock.Top); Children.Add(empty);
        Children.Add(tree);

        tree.PreviewMouseLeftButtonDown += (_, e) => dragStart = e.GetPosition(tree);
        tree.PreviewMouseMove += OnDragMove;
        // Double-click picks the selected field.
        tree.MouseDoubleClick += (_, e) => { if (tree.SelectedItem is TreeViewItem { Tag: FieldDrag d }) { Picked?.Invoke(d); e.Handled = true; } };
    }

    public async System.Threading.Tasks.Task LoadAsync(System.Func<string, System.Threading.Tasks.Task<List<OdooField>>>? fieldsOf,
        string? model, string? lineModel, string modelLabel)
    {
        this.fieldsOf = fieldsOf;
        // Each load replaces all previous roots, including any relations expanded earlier.
        tree.Items.Clear();
        // Without a delegate or model, only the hint text is shown and the tree stays empty.
        if (fieldsOf is null || string.IsNullOrEmpty(model))
        { empty.Text = L.T("เชื่อมต่อ Odoo เพื่อเลือกฟิลด์จากรายการ (ยังพิมพ์นิพจน์เองในช่องคุณสมบัติได้)"); empty.Visibility = Visibility.Visible; return; }
        empty.Visibility = Visibility.Collapsed;
        // The roots are awaited in turn, so "o" always comes before "line".
        tree.Items.Add(await RootAsync("o", model, L.F("เอกสาร (o): {0}", modelLabel)));
        if (!string.IsNullOrEmpty(lineModel))
            tree.Items.Add(await RootAsync("line", lineModel, L.F("รายการ (line): {0}", lineModel)));
        // Applies any search text already typed to the newly built nodes.
        Filter();
    }

    private async System.Threading.Tasks.Task<TreeViewItem> RootAsync(string root, string model, string title)
    {
        var node = new TreeViewItem { Header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold }, IsExpanded = true, Tag = root };
        // A failed fetch becomes a red error child under the root rather than an exception, so the
        // other root still loads.
        try { Fill(node, root, root, await fieldsOf!(model)); }
        catch (System.Exception e) { node.Items.Add(new TreeViewItem { Header = Errors.Describe(e), Foreground = Ui.Res("DangerBrush") }); }
        return node;
    }

    /// <summary>prefix = path so far ("o" or "o.partner_id"); nested relations reuse this after expanding.</summary>
    private void Fill(TreeViewItem parent, string root, string prefix, List<OdooField> fields)
    {
        // Hides id, __last_update and every field whose name starts with message_ or activity_.
        foreach (var f in fields.Where(f => f.Name is not ("id" or "__last_update") && !f.Name.StartsWith("message_") && !f.Name.StartsWith("activity_")))
        {
            // With prefix "o" and field partner_id this gives "o.partner_id"; expanding that node
            // and reaching name gives "o.partner_id.name".
            var path = prefix + "." + f.Name;
            var node = new TreeViewItem { Header = Header(f), Tag = new FieldDrag(root, path, f, f.Label),
                ToolTip = path + "  (" + f.Type + (f.Relation != null ? " → " + f.Relation : "") + ")" };
            // Only many2one relations can expand; one2many and many2many fields stay leaves.
            if (f.Relation != null && f.Type == "many2one")
            {
                node.Items.Add(new TreeViewItem { Header = "…" }); // lazy placeholder
                node.Expanded += async (_, e) =>
                {
                    // Expanded bubbles up from nested items, so the OriginalSource check ignores
                    // expansions of children. A single child without a FieldDrag tag is the
                    // placeholder or an earlier error, so a failed load retries on the next
                    // expand, while a loaded list is never refetched.
                    if (!ReferenceEquals(e.OriginalSource, node) || node.Items.Count != 1 || node.Items[0] is TreeViewItem { Tag: FieldDrag }) return;
                    node.Items.Clear();
                    try { Fill(node, root, path, await fieldsOf!(f.Relation!)); }
                    catch (System.Exception err) { node.Items.Add(new TreeViewItem { Header = Errors.Describe(err) }); }
                };
            }
            parent.Items.Add(node);
        }
    }

    /// <summary>Icon glyph by field type; lines get the accent colour, plain fields muted.</summary>
    private static StackPanel Header(OdooField f)
    {
        // Any type not listed falls back to the last glyph.
        var glyph = f.Type switch { "many2one" => "\uE71B", "one2many" or "many2many" => "\uE8FD", "monetary" or "float" or "integer" => "\uE8EF",
            "datetime" or "date" => "\uE787", "binary" => "\uEB9F", "boolean" => "\uE73E", _ => "\uE8D2" };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 12, Foreground = Ui.Res(f.IsLines ? "AccentBrush" : "MutedBrush"), Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = f.Label, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = "  " + f.Name, Foreground = Ui.Res("MutedBrush"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    private void Filter()
    {
        var q = search.Text.Trim();
        // Only the direct children of each root are filtered; fields inside expanded relations
        // keep their visibility.
        foreach (TreeViewItem root in tree.Items)
            foreach (var child in root.Items)
                if (child is TreeViewItem { Tag: FieldDrag d } ch)
                    ch.Visibility = q.Length == 0 || d.Label.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)
                        || d.Field.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(tree);
        // The move counts as a drag only once either axis passes the system minimum distance.
        if (System.Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            System.Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The event source is often a TextBlock inside the header, so FindNode walks up to the
        // owning item.
        var item = FindNode(e.OriginalSource as DependencyObject);
        if (item?.Tag is not FieldDrag d) return;
        // The data is keyed by the FieldDrag type, so drop targets must ask for that format.
        DragDrop.DoDragDrop(item, new DataObject(typeof(FieldDrag), d), DragDropEffects.Copy);
    }

    private static TreeViewItem? FindNode(DependencyObject? d)
    {
        while (d is not null and not TreeViewItem) d = VisualTreeHelper.GetParent(d);
        return d as TreeViewItem;
    }
}
