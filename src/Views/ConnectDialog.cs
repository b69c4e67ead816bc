using System.Windows.Automation;
using System.Windows.Controls;
using GalroRio.Data;

namespace GalroRio.Views;

/// <summary>
/// Adds (or edits) one saved Odoo connection, and tests it by logging in.
/// Odoo instances are self-hosted, so there is no fixed address to pick from; we only remember what the user
/// enters here. Returns the connected client, or null.
///
/// <para>A saved connection is always applied to the form through <see cref="Show"/>'s fill step, every field
/// at once – as when the dialog opens with an existing connection.</para>
/// </summary>
internal static class ConnectDialog
{
    /// <summary>
    /// Returns the connected client only when the connect attempt succeeded; closing or cancelling
    /// leaves it null. The caller owns the returned client.
    /// </summary>
    public static OdooClient? Show(OdooConnection? existing)
    {
        var dlg = Ui.Dialog(L.T("เชื่อมต่อ Odoo"), out var body, out var buttons, 480);

        // The saved connections live in the settings.
        var saved = Settings.Current.Connections;

        TextBox Field(string id, string label)
        {
            body.Children.Add(Ui.Label(label));
            var t = new TextBox { Style = Ui.Style("Field") };
            AutomationProperties.SetAutomationId(t, id);
            body.Children.Add(t);
            return t;
        }

        var url = Field("OdooUrl", L.T("URL ของ Odoo (เช่น https://erp.example.com)"));
        body.Children.Add(Ui.Label(L.T("ฐานข้อมูล")));
        var dbBox = new DockPanel();
        var load = new Button { Content = L.T("ดึงรายชื่อ"), Style = Ui.Style("BaseButton"), Margin = new(6, 0, 0, 0) };
        DockPanel.SetDock(load, Dock.Right);
        dbBox.Children.Add(load);
        // Combo + "ดึงรายชื่อ": fetch the list from the server, or type a name if the server doesn't publish one.
        var db = new ComboBox { IsEditable = true, Height = 30, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(db, "OdooDb");
        dbBox.Children.Add(db);
        body.Children.Add(dbBox);
        var login = Field("OdooLogin", L.T("ชื่อผู้ใช้ (อีเมลที่ใช้เข้า Odoo)"));
        body.Children.Add(Ui.Label(L.T("รหัสผ่าน หรือ API key (แนะนำ API key: Odoo → ตั้งค่าของฉัน → ความปลอดภัยของบัญชี)")));
        var pass = new PasswordBox { Style = Ui.Style("PasswordField") };
        AutomationProperties.SetAutomationId(pass, "OdooPassword");
        body.Children.Add(pass);
        var rememberPassword = new CheckBox { Content = L.T("จำรหัสผ่านไว้ในเครื่องนี้ (เข้ารหัสด้วยบัญชี Windows ของคุณ)"), IsChecked = true, Margin = new(0, 10, 0, 0) };
        body.Children.Add(rememberPassword);
        var name = Field("OdooName", L.T("ชื่อที่ใช้เรียก (ไม่บังคับ)"));
        var status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
        body.Children.Add(status);

        // Applies every field at once so a saved connection never mixes with leftovers from the
        // previous one. A password that cannot be opened becomes empty.
        void Fill(OdooConnection c)
        {
            url.Text = c.Url;
            db.Text = c.Database;
            login.Text = c.Login;
            name.Text = c.Name;
            pass.Password = Secret.Open(c.SealedPassword) ?? "";
            // The password is remembered when a sealed one exists, or for a blank connection with no
            // URL, so a new entry defaults to remembering.
            rememberPassword.IsChecked = c.SealedPassword is not null || string.IsNullOrEmpty(c.Url);
        }

        // "ดึงรายชื่อ": ask the server which databases live on it, then offer them as choices.
        load.Click += async (_, _) =>
        {
            // Disabled while fetching so repeated clicks don't start overlapping requests that
            // refill the list out of order.
            load.IsEnabled = false;
            var list = await OdooClient.DatabasesAsync(url.Text);
            load.IsEnabled = true;
            // A typed name survives the refill; only an empty box takes the first listed database,
            // or stays empty when the list is empty.
            var keepName = db.Text;
            db.Items.Clear();
            foreach (var d in list) db.Items.Add(d);
            db.Text = keepName.Length > 0 ? keepName : list.FirstOrDefault() ?? "";
            if (list.Count == 0) status.Text = L.T("server นี้ไม่เปิดเผยรายชื่อฐานข้อมูล — พิมพ์ชื่อเอง");
            else db.IsDropDownOpen = true;
        };

        // The saved connections, chosen from a list – each one restored exactly to the way it was saved.
        if (saved.Count > 0)
        {
            var pick = new ComboBox { Height = 30 };
            foreach (var c in saved)
                pick.Items.Add(new ComboBoxItem { Content = c.Title, Tag = c });
            pick.SelectionChanged += (_, _) =>
            {
                if (pick.SelectedItem is ComboBoxItem { Tag: OdooConnection c }) Fill(c);
            };
            // Both inserts go at index 0, so the label inserted second ends up above the combo,
            // and both sit above the URL field.
            body.Children.Insert(0, pick);
            body.Children.Insert(0, Ui.Label(L.T("การเชื่อมต่อที่บันทึกไว้")));
        }

        // Fills the dialog with the connection being edited, the password opened from its DPAPI seal.
        if (existing is not null)
            Fill(existing);

        OdooClient? result = null;
        buttons.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => dlg.Close()));
        buttons.Children.Add(Ui.DialogButton(L.T("เชื่อมต่อ"), true, async (s, _) =>
        {
            var b = (Button)s;
            var conn = new OdooConnection
            {
                Url = url.Text.Trim(),
                Database = db.Text.Trim(),
                Login = login.Text.Trim(),
                Name = name.Text.Trim(),
            };
            // The password is checked here but kept out of the connection; it only reaches storage
            // sealed, after a successful login.
            if (conn.Url.Length == 0 || conn.Database.Length == 0 || conn.Login.Length == 0 || pass.Password.Length == 0)
            {
                status.Foreground = Ui.Res("DangerBrush");
                status.Text = L.T("กรอก URL ฐานข้อมูล ชื่อผู้ใช้ และรหัสผ่าน / API key ให้ครบ");
                return;
            }
            // Disabled during the attempt so a second click cannot start a parallel login;
            // re-enabled only on failure, since success closes the dialog.
            b.IsEnabled = false;
            status.Foreground = Ui.Res("MutedBrush");
            status.Text = L.T("กำลังเชื่อมต่อ…");
            var client = new OdooClient(conn, pass.Password);
            try
            {
                await client.ConnectAsync();
                // The URL is normalized only after a successful connect, and its trailing slash is
                // dropped so it compares equal to saved entries.
                conn.Url = OdooClient.NormalizeUrl(conn.Url).TrimEnd('/');
                // Unticked, it stores null, which also makes the next Fill leave it unticked.
                conn.SealedPassword = rememberPassword.IsChecked == true ? Secret.Seal(pass.Password) : null;
                // Same URL, database and login counts as the same connection: the old entry is
                // replaced and the new one goes first. Saved URLs are compared without their
                // trailing slash.
                saved.RemoveAll(x => x.Url.TrimEnd('/') == conn.Url && x.Database == conn.Database && x.Login == conn.Login);
                saved.Insert(0, conn);
                Settings.Current.LastConnection = conn.Title;
                Settings.Save();
                result = client;
                dlg.Close();
            }
            catch (Exception ex)
            {
                // A failed client is disposed here, since only a successful one is handed back to
                // the caller.
                client.Dispose();
                status.Foreground = Ui.Res("DangerBrush");
                status.Text = Errors.Describe(ex);
                b.IsEnabled = true;
            }
        }, "Connect"));

        dlg.ShowDialog();
        return result;
    }
}
