/*
 * Lists a report design's items as rows, last item in design order first, each with lock and hide
 * toggle buttons and a label. Show rebuilds every row from the given design and reselects the
 * items found in the given selection. When the user changes the selection, the panel reports it
 * through SelectItems, using the item stored in each row's Tag. A toggle click hands a closure to
 * Edit, so the caller decides when that change is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GalroRio.Data;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>Layers panel. Topmost at top; lock/hide; multi-select.</summary>
internal sealed class LayersPanel : DockPanel
{
    /// <summary>
    /// Extended mode lets Shift or Ctrl clicks select several rows at once.
    /// </summary>
    private readonly ListBox list = new()
    {
        BorderThickness = new Thickness(0),
        SelectionMode = SelectionMode.Extended,
    };

    private ReportDesign design = new();
    /// <summary>
    /// True only while Show rebuilds the rows, so clearing and reselecting rows is not reported as
    /// a user selection.
    /// </summary>
    private bool updating;

    public Action<IEnumerable<Item>>? SelectItems;
    public Action<Action>? Edit;

    public LayersPanel()
    {
        AutomationProperties.SetAutomationId(list, "Layers");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        Children.Add(new TextBlock
        {
            Text = L.T("บนสุดอยู่ข้างบน • คลิกเพื่อเลือก • ล็อกไม่ให้คลิกโดน • ซ่อนบนหน้าออกแบบ (ยังพิมพ์)"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Res("MutedBrush"),
            FontSize = 11.5,
            Margin = new Thickness(10, 6, 10, 6),
        }.Also(t => DockPanel.SetDock(t, Dock.Top)));
        Children.Add(list);
        list.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            SelectItems?.Invoke(list.SelectedItems.Cast<ListBoxItem>().Select(i => (Item)i.Tag!));
        };
    }

    /// <summary>
    /// Icons, tooltips and opacity are fixed when a row is built, so a lock or hide change only
    /// appears after Show is called again.
    /// </summary>
    public void Show(ReportDesign d, IReadOnlyList<object?> selection)
    {
        design = d;
        updating = true;
        list.Items.Clear();
        // With three items, rows are added for indices 2, 1, 0, so the last item in design order
        // lands at the top.
        for (var i = d.Items.Count - 1; i >= 0; i--) // topmost first
        {
            var it = d.Items[i];
            var label = it.Type switch
            {
                "text" or "richtext" or "page" => it.Caption ?? "",
                "image" when it.Src is not null => L.T("รูปที่อัปโหลด"),
                _ => it.Value ?? it.Target ?? "",
            };
            // A 50-character label keeps its first 40 characters plus an ellipsis.
            if (label.Length > 40) label = label[..40] + "…";
            var row = new DockPanel();
            var @lock = Ui.Tool(it.Locked == true ? "\uE72E" : "\uE785", "", it.Locked == true ? L.T("ปลดล็อก") : L.T("ล็อก"),
                (_, _) => Edit?.Invoke(() => it.Locked = it.Locked == true ? null : true));
            var hide = Ui.Tool(it.DesignerHidden == true ? "\uED1A" : "\uE7B3", "", it.DesignerHidden == true ? L.T("แสดงบนหน้าออกแบบ") : L.T("ซ่อนบนหน้าออกแบบ (ยังพิมพ์)"),
                (_, _) => Edit?.Invoke(() => it.DesignerHidden = it.DesignerHidden == true ? null : true));
            DockPanel.SetDock(@lock, Dock.Right);
            DockPanel.SetDock(hide, Dock.Right);
            row.Children.Add(@lock);
            row.Children.Add(hide);
            row.Children.Add(new TextBlock { Text = $"{Names.TypeName(it.Type)}{(it.Group is { Length: > 0 } g ? $" [{g}]" : "")}  {label}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Opacity = it.DesignerHidden == true ? 0.5 : 1 });
            var li = new ListBoxItem { Content = row, Tag = it, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            list.Items.Add(li);
            if (selection.Contains(it)) li.IsSelected = true;
        }
        updating = false;
    }
}

/// <summary>A field dragged out of the data tree.</summary>
internal sealed record FieldDrag(string Root, string Path, OdooField Field, string Label);
