using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalroRio.Views;

internal static class AboutDialog
{
    public static void Show()
    {
        var win = Ui.Dialog(L.T("เกี่ยวกับ"), out var body, out var buttons, 520);
        body.Children.Add(new TextBlock { Text = App.ProductName, FontSize = 18, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock { Text = L.F("เวอร์ชัน {0}", App.Version), Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(0, 2, 0, 10) });
        body.Children.Add(new TextBlock
        {
            Text = L.T("ออกแบบรายงานสำหรับ Odoo 17, 18, 19 และ 20 แล้วให้ Odoo พิมพ์เอง (เมนูพิมพ์ อีเมล พอร์ทัล) ต้องติดตั้งโมดูล garnotra_report ใน Odoo"),
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = "© 2026 Northwind Software Co., Ltd.  •  https://northwind.example",
            Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(0, 10, 0, 8),
        });
        // The notices file must be embedded under exactly this resource name. Otherwise the stream
        // is null and creating the reader on the next statement throws.
        var notice = Assembly.GetExecutingAssembly().GetManifestResourceStream("GalroRio.THIRD-PARTY-NOTICES.txt")!;
        // ReadToEnd copies the whole text into the box before the using block disposes the stream,
        // so the box keeps no link to the resource.
        using (notice) body.Children.Add(new TextBox
        {
            Text = new StreamReader(notice).ReadToEnd(), IsReadOnly = true, Height = 220,
            FontFamily = Ui.Mono, FontSize = 11, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap,
        });
        buttons.Children.Add(Ui.DialogButton(L.T("ปิด"), true, (_, _) => win.Close()));
        // ShowDialog blocks until the close button's handler calls win.Close(), and then Show
        // returns.
        win.ShowDialog();
    }
}
