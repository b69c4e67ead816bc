/*
 * Builds the shared WPF controls, dialogs and message boxes for the views, taking brushes and
 * styles by key from the application resources so every view gets the same look. Tool and
 * DialogButton attach a click handler and an optional automation id. Dialog returns the window
 * plus its body and button panels as out parameters, which the caller fills before showing it.
 * Warn, Info and Confirm show message boxes titled with the product name and owned by the given
 * window or else the main window. ParseNumber and Num convert quantities to and from text in the
 * invariant culture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalroRio;

/// Shared UI factories.
internal static class Ui
{
    /// <summary>
    /// The comma-separated names form a fallback chain, so glyph codes resolve in whichever of the
    /// two icon fonts is installed.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Leelawadee UI");
    /// <summary>
    /// Loads Sarabun from the application's own package through the pack URI; "#Sarabun" names the
    /// family inside the Fonts folder.
    /// </summary>
    public static readonly FontFamily Sarabun = new(new Uri("pack://application:,,,/"), "./Fonts/#Sarabun");

    /// <summary>
    /// The casts throw if the resource under the key is of another type.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// With no brush given, the glyph uses the theme's TextBrush, which is also IconText's default.
    /// </summary>
    public static TextBlock Glyph(string glyph, double size = 14, Brush? brush = null) => new()
    {
        Text = glyph, FontFamily = IconFont, FontSize = size,
        Foreground = brush ?? Res("TextBrush"), VerticalAlignment = VerticalAlignment.Center,
    };

    public static StackPanel IconText(string glyph, string text, Brush? iconBrush = null)
    {
        // The icon's right margin of 6 separates it from the text, and its top margin of 1 lines
        // it up with the text.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 13,
            Foreground = iconBrush ?? Res("TextBrush"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 6, 0),
        });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    public static Button Tool(string glyph, string text, string tip, RoutedEventHandler click,
        string? id = null, Brush? iconBrush = null)
    {
        // Empty text gives an icon-only button whose content is the bare glyph; otherwise the icon
        // and the text sit side by side.
        var b = new Button { Style = Style("ToolButton"), Content = text.Length > 0 ? IconText(glyph, text, iconBrush) : (object)Glyph(glyph, brush: iconBrush), ToolTip = tip };
        b.Click += click;
        // The automation id lets UI Automation find the button by a stable name instead of its
        // translated text.
        if (id != null) System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    /// <summary>
    /// A 1-pixel vertical separator, meant for horizontal toolbars.
    /// </summary>
    public static Border VLine() => new()
    {
        Width = 1, Background = Res("LineBrush"), Margin = new Thickness(6, 5, 6, 5),
    };

    /// A menu entry with an icon glyph; <paramref name="action"/> runs on click.
    public static MenuItem Item(string header, Action action, string? glyph = null, string? gesture = null)
    {
        // InputGestureText only displays the shortcut; it binds no key, so the shortcut must be
        // handled elsewhere.
        var mi = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        if (glyph != null) mi.Icon = Glyph(glyph, 13);
        mi.Click += (_, _) => action();
        return mi;
    }

    /// Open a context menu under <paramref name="target"/>.
    public static void DropDown(FrameworkElement target, params object[] items)
    {
        // Items may be any menu content, such as MenuItems from Item or separators; the menu opens
        // at once below the target.
        var cm = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (object item in items) cm.Items.Add(item);
        cm.IsOpen = true;
    }

    /// <summary>
    /// The exception text goes through Errors.Describe, so user-facing and Odoo errors read
    /// consistently.
    /// </summary>
    public static void Warn(Exception ex, Window? owner = null) => MessageBox.Show(
        owner ?? Application.Current.MainWindow, Errors.Describe(ex),
        App.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Info(string text, Window? owner = null) => MessageBox.Show(
        owner ?? Application.Current.MainWindow, text, App.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// No is the default button, so pressing Enter declines; only an explicit Yes returns true.
    /// </summary>
    public static bool Confirm(string text, Window? owner = null, MessageBoxImage icon = MessageBoxImage.Question) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text, App.ProductName,
            MessageBoxButton.YesNo, icon, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// A modal dialog shell: body scrolls, buttons pin to the bottom.
    public static Window Dialog(string title, out StackPanel body, out StackPanel buttons, double width = 460)
    {
        body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 16),
        };
        var root = new DockPanel();
        // The buttons are added before the ScrollViewer because a DockPanel's last child fills the
        // remaining space: the body scrolls while the buttons stay docked at the bottom.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Width is fixed and height follows the content, so a tall body is limited by the window
        // height rather than growing without end.
        var w = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"], Background = Brushes.White, Content = root,
        };
        var owner = Application.Current.MainWindow;
        // WPF throws if Owner is a window that has not been shown, so the main window is used only
        // while it is visible.
        w.Owner = owner?.IsVisible == true ? owner : null;
        return w;
    }

    public static Button DialogButton(string text, bool primary, RoutedEventHandler click, string? id = null)
    {
        // IsDefault makes Enter press the primary button.
        var b = new Button { Content = text, Style = Style(primary ? "PrimaryButton" : "BaseButton"), Margin = new Thickness(8, 0, 0, 0), MinWidth = 90, IsDefault = primary };
        b.Click += click;
        if (id != null) System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    public static TextBlock Label(string text) => new()
    {
        Text = text, Style = Style("Label"), Margin = new Thickness(0, 8, 0, 3),
    };

    /// A decimal quantity — InvariantCulture so "1.5" doesn't parse as 15.
    public static double? ParseNumber(string text)
    {
        // A comma becomes a dot, so "1,5" and "1.5" both give 1.5, and "1,000" gives 1.
        text = text.Trim().Replace(',', '.');
        // Float style accepts exponents and the invariant NaN and Infinity symbols; IsFinite turns
        // those, and overflow such as "1e400", into null.
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : null;
    }

    /// <summary>
    /// Rounds to two places and drops trailing zeros: 2.456 gives "2.46", 3.0 gives "3".
    /// </summary>
    public static string Num(double v) => Math.Round(v, 2).ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture);
}
