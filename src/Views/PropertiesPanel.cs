using System.Windows.Controls;
using GalroRio.Data;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>The right-hand panel that edits the design, the selected items, or the lines table.</summary>
internal sealed class PropertiesPanel : DockPanel
{
    public Action<Action> Edit = _ => { };
    public Func<string, Task<List<OdooField>>?> FieldsOf = _ => null;
    public Action<int> SelectColumn = _ => { };
    public Action<string> ArrangeItems = _ => { };
    public Action ChangeModel = () => { };
    public Action ChooseBackground = () => { };
    public Action DraftFromForm = () => { };
    public Action<Item> ChooseImage = _ => { };
    public Action<Item> BuildTotal = _ => { };
    public Func<string, Task<List<(string, string)>>> ReportsOf = _ => Task.FromResult(new List<(string, string)>());

    public List<string> Errors { get; } = new();
    public bool? CanReplace { get; set; }
    public bool? CanFilterPrint { get; set; }
    public List<(int, string)> Companies { get; set; } = new();

    public void Show(ReportDesign design, List<object> selection, int column) => throw new NotImplementedException();
    public void FocusMain() => throw new NotImplementedException();
}
