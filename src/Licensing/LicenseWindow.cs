/*
 * Shows the software's activation window, which reports the current licence state and lets the
 * user activate a serial number online, import a licence file offline, or release the serial from
 * this machine. Only one instance exists at a time: Open reuses it through a static field that is
 * cleared on close. The constructor builds the whole layout in code, then Refresh fills the status
 * card and hides or shows sections according to License.Status. Each action calls into License,
 * shows the returned message, and refreshes on success. License.Changed also triggers a refresh
 * for as long as the window is open.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace GalroRio.Licensing
{
    /// <summary>
    /// หน้าต่าง "เปิดใช้งาน" — ใช้ตอนหมดช่วงทดลอง และใส่ SN เพื่อใช้งานต่อ / ต่ออายุ SN ที่หมดแล้ว
    /// </summary>
    public sealed class LicenseWindow : Window
    {
        /// <summary>
        /// The single open instance. It stays non-null from creation until the Closed handler in
        /// Open resets it.
        /// </summary>
        private static LicenseWindow? open;
        private readonly TextBlock statusTitle;
        private readonly TextBlock statusDetail;
        private readonly Border statusCard;
        private readonly TextBox snBox;
        private readonly Button activateButton;
        private readonly TextBlock message;
        private readonly StackPanel entryPanel;
        private readonly StackPanel offlinePanel;
        private readonly Button deactivateButton;

        /// <summary>
        /// A second call does not create another window. It re-applies the blocked wording to the
        /// existing one and brings it to the front.
        /// </summary>
        public static void Open(bool blocked = false)
        {
            if (open is not null)
            {
                open.Refresh(blocked);
                open.Activate();
                return;
            }
            open = new LicenseWindow();
            open.Closed += (_, _) => open = null;
            open.Refresh(blocked);
            open.Show();
            open.Activate();
        }

        /// <summary>
        /// The private constructor forces every caller through Open, which keeps the
        /// single-instance rule.
        /// </summary>
        private LicenseWindow()
        {
            statusTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            statusDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), LineHeight = 20 };
            statusCard = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12) };

            // Upper casing and a 40-character limit apply to whatever the user types or pastes
            // before it reaches License.ActivateAsync.
            snBox = new TextBox { FontFamily = new FontFamily("Consolas"), FontSize = 16, Padding = new Thickness(8, 6, 8, 6), CharacterCasing = CharacterCasing.Upper, MaxLength = 40 };
            activateButton = new Button { MinWidth = 110 };
            message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            entryPanel = new StackPanel();
            offlinePanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
            deactivateButton = new Button { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };

            Title = L.F("เปิดใช้งาน {0}", "GarnoTra Report Designer");
            // The width is fixed and the height follows the content, so the window resizes itself
            // as Refresh collapses or shows the entry and offline panels.
            Width = 580; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // WPF throws if Owner is set to a window that has never been shown, so the owner is
            // assigned only once the main window has loaded. Otherwise the window has no owner.
            if (Application.Current.MainWindow is Window owner && owner.IsLoaded) Owner = owner;
            Background = Brushes.White; FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
            FontSize = 13; UseLayoutRounding = true;

            AutomationProperties.SetAutomationId(statusTitle, "LicenseStatus");
            AutomationProperties.SetAutomationId(snBox, "SnBox");
            AutomationProperties.SetAutomationId(activateButton, "ActivateSn");
            AutomationProperties.SetAutomationId(message, "LicenseMessage");
            AutomationProperties.SetAutomationId(deactivateButton, "Deactivate");

            // การ์ดสถานะ
            statusCard.Child = new StackPanel { Children = { statusTitle, statusDetail } };

            // แถว: [เปิดใช้งาน] + ช่องใส่ SN
            activateButton.Content = L.T("เปิดใช้งาน"); activateButton.Style = Ui.Style("PrimaryButton");
            // Marking the button as default means pressing Enter in the serial box starts
            // activation.
            activateButton.IsDefault = true;
            // Any exception thrown by ActivateAsync surfaces through this async event handler
            // after its finally block has re-enabled the button.
            activateButton.Click += async (_, _) => await ActivateAsync();
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(activateButton, Dock.Right);
            activateButton.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(activateButton);
            row.Children.Add(snBox);
            entryPanel.Children.Add(new TextBlock { Text = L.T("ใส่ SN (Serial Number) ที่ได้รับ"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) });
            entryPanel.Children.Add(row);
            entryPanel.Children.Add(message);
            // ซื้อ / ขอใบเสนอราคา + เลือกใช้งาน (Offline)
            var linksRow = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
            linksRow.Inlines.Add(Link(L.T("ซื้อ SN / ขอใบเสนอราคา"), () => License.OpenUrl("https://vendor.example/software/reportdesigner")));
            linksRow.Inlines.Add(new Run("   •   ") { Foreground = Ui.Res("MutedBrush") });
            linksRow.Inlines.Add(Link(L.T("เครื่องนี้ไม่มีอินเทอร์เน็ต? เปิดใช้งานแบบออฟไลน์"),
                () => offlinePanel.Visibility = offlinePanel.IsVisible ? Visibility.Collapsed : Visibility.Visible));
            entryPanel.Children.Add(linksRow);
            BuildOfflinePanel();
            entryPanel.Children.Add(offlinePanel);

            // ปุ่มเล็ก ๆ: ย้ายไปใช้งานบนเครื่องอื่น (ยกเลิกการใช้งานบนเครื่องนี้)
            deactivateButton.Content = L.T("ย้ายไปเครื่องอื่น (ยกเลิกการใช้งานบนเครื่องนี้)…"); deactivateButton.Style = Ui.Style("BaseButton");
            deactivateButton.Click += async (_, _) => await DeactivateAsync();

            var closeButton = new Button { Content = L.T("ปิด"), IsCancel = true, Style = Ui.Style("BaseButton"), MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            closeButton.Click += (_, _) => Close();
            var footer = new TextBlock
            {
                Text = L.F("รหัสเครื่อง: {0}   •   เวอร์ชัน {1}", License.MachineId, License.AppVersion),
                Foreground = Ui.Res("MutedBrush"), FontSize = 12, Margin = new Thickness(0, 18, 0, 0),
            };

            // The status card always shows. Refresh may collapse entryPanel and the deactivate
            // button, which moves the footer and close button up.
            Content = new StackPanel
            {
                Margin = new Thickness(24, 20, 24, 18),
                Children = { statusCard, entryPanel, deactivateButton, footer, closeButton },
            };

            // Removing the handler on Closed means a closed window neither refreshes nor stays
            // referenced by the License.Changed event.
            License.Changed += OnLicenseChanged;
            Closed += (_, _) => License.Changed -= OnLicenseChanged;
            Loaded += (_, _) => snBox.Focus();
            // Escape closes the window from any focused control, because the key is handled in the
            // preview phase.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>
        /// The lambda is queued on the window's dispatcher, so Refresh touches the controls on the
        /// UI thread no matter which thread raised the event. It passes false, so the blocked
        /// wording is not kept.
        /// </summary>
        private void OnLicenseChanged() => Dispatcher.InvokeAsync(() => Refresh(false));

        private static Hyperlink Link(string text, Action click)
        {
            var link = new Hyperlink(new Run(text)) { Foreground = Ui.Res("AccentBrush") };
            link.Click += (_, _) => click();
            return link;
        }

        private void BuildOfflinePanel()
        {
            var guide = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            guide.Inlines.Add(new Run(L.T("1. ใช้เครื่องอื่นที่มีอินเทอร์เน็ต เปิด ")));
            guide.Inlines.Add(Link("https://vendor.example/software/activate", () => License.OpenUrl("https://vendor.example/software/activate")));
            guide.Inlines.Add(new Run(L.T("\n2. ใส่ SN และรหัสเครื่องนี้ แล้วดาวน์โหลดไฟล์ไลเซนส์ (.lic)\n3. นำไฟล์มาที่เครื่องนี้ แล้วกด \"เลือกไฟล์ไลเซนส์\"")));
            var machineId = new TextBox { Text = License.MachineId, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 15, Padding = new Thickness(8, 5, 8, 5), Width = 230 };
            var copy = new Button { Content = L.T("คัดลอก"), Style = Ui.Style("BaseButton"), Margin = new Thickness(8, 0, 0, 0) };
            // Clipboard access can throw in WPF, and the exception is ignored. The label changes
            // to the copied text only when SetText succeeds.
            copy.Click += (_, _) => { try { Clipboard.SetText(License.MachineId); copy.Content = L.T("คัดลอกแล้ว"); } catch { } };
            var load = new Button { Content = L.T("เลือกไฟล์ไลเซนส์ (.lic)…"), Style = Ui.Style("BaseButton"), Margin = new Thickness(8, 0, 0, 0) };
            load.Click += (_, _) => ImportFile();
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { machineId, copy, load } };
            offlinePanel.Children.Add(new Border
            {
                Background = Ui.Res("PageBrush"), CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 12),
                Child = new StackPanel { Children = { guide, actions } },
            });
        }

        /// <summary>
        /// Called by Open, by the License.Changed handler, and after each successful action. It
        /// reads License.Status and License.Info fresh every time instead of caching them.
        /// </summary>
        private void Refresh(bool blocked)
        {
            var info = License.Info;
            // Licensed and Trial each get their own background and title colours. Expired and
            // every other status share the third pair.
            var (bg, fg) = License.Status switch
            {
                LicenseStatus.Licensed => (Color.FromRgb(232, 246, 236), Color.FromRgb(30, 123, 58)),
                LicenseStatus.Trial => (Color.FromRgb(234, 241, 255), Color.FromRgb(35, 85, 214)),
                _ => (Color.FromRgb(253, 236, 234), Color.FromRgb(180, 42, 30)),
            };
            statusCard.Background = new SolidColorBrush(bg);
            statusTitle.Foreground = new SolidColorBrush(fg);
            // Expiry dates use the "d MMMM yyyy" pattern. The en-GB culture gives "5 March 2025".
            // The th-TH culture uses the Thai Buddhist calendar by default, so the same date shows
            // the year 2568.
            var th = CultureInfo.GetCultureInfo(L.English ? "en-GB" : "th-TH");
            switch (License.Status)
            {
                case LicenseStatus.Licensed:
                    statusTitle.Text = L.T("✓ เปิดใช้งานแล้ว");
                    // When info.Expires is null, the last detail line shows the no-expiry text
                    // instead of a date.
                    statusDetail.Text = L.F("ผู้ใช้สิทธิ์: {0}\nSN: {1}   •   ใช้ได้ {2} เครื่อง\n{3}", info!.Licensee, info.Sn, info.Seats,
                        info.Expires is { } x ? L.F("ใช้ได้ถึง {0}", x.ToString("d MMMM yyyy", th)) : L.T("ไม่มีวันหมดอายุ"));
                    break;
                case LicenseStatus.Trial:
                    statusTitle.Text = L.F("ทดลองใช้ — เหลือ {0} วัน", License.TrialDaysLeft);
                    statusDetail.Text = L.F("ใช้ได้ครบทุกฟีเจอร์ {0} วัน หลังจากนั้นต้องใส่ SN จึงจะเชื่อมต่อ Odoo ได้", 30);
                    break;
                case LicenseStatus.Expired:
                    statusTitle.Text = L.T("ไลเซนส์หมดอายุ");
                    statusDetail.Text = L.F("SN {0} ใช้ได้ถึง {1} — ต่ออายุแล้วกด \"เปิดใช้งาน\" อีกครั้ง หรือใส่ SN ใหม่",
                        info!.Sn, info.Expires!.Value.ToString("d MMMM yyyy", th));
                    break;
                // This branch covers every status not listed above. Only here does the blocked
                // flag choose between two wordings of the detail text.
                default:
                    statusTitle.Text = L.T("หมดช่วงทดลองใช้แล้ว");
                    statusDetail.Text = blocked
                        ? L.T("ใส่ SN เพื่อเชื่อมต่อ Odoo ต่อ — การเชื่อมต่อ ประวัติ และงานสำรองที่ตั้งไว้ยังอยู่ครบ")
                        : L.T("ใส่ SN เพื่อใช้งานต่อ — การเชื่อมต่อ ประวัติ และงานสำรองที่ตั้งไว้ยังอยู่ครบ");
                    break;
            }
            var licensed = License.Status == LicenseStatus.Licensed;
            // Once the status is Licensed, the serial entry, links and offline panel are hidden
            // together, because they all sit inside entryPanel.
            entryPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
            // The deactivate button depends on licence info being present, not on the status. It
            // therefore also shows when the status is Expired.
            deactivateButton.Visibility = info is null ? Visibility.Collapsed : Visibility.Visible;
            // The old serial is pre-filled only into an empty box, so a refresh never overwrites
            // text the user has typed.
            if (License.Status == LicenseStatus.Expired && snBox.Text.Length == 0)
                snBox.Text = info!.Sn; // ต่ออายุ: ใส่ SN เดิมให้เลย กดแค่ "เปิดใช้งาน" ก็จบ
        }

        /// <summary>
        /// An empty string hides the message line. The ok flag picks one of two colours.
        /// </summary>
        private void ShowMessage(string text, bool ok)
        {
            message.Text = text;
            message.Foreground = new SolidColorBrush(ok ? Color.FromRgb(30, 123, 58) : Color.FromRgb(180, 42, 30));
            message.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The button stays disabled while the request runs, which stops a second activation from
        /// starting until this one finishes.
        /// </summary>
        private async System.Threading.Tasks.Task ActivateAsync()
        {
            activateButton.IsEnabled = false; Cursor = Cursors.Wait;
            ShowMessage(L.T("กำลังเปิดใช้งาน…"), ok: true);
            try
            {
                // The text is sent exactly as typed, apart from the upper-casing and length limit
                // set on the box.
                var o = await License.ActivateAsync(snBox.Text);
                ShowMessage(o.Message, o.Ok);
                // A failed attempt leaves the status card unchanged and shows only the returned
                // message.
                if (o.Ok) Refresh(false);
            }
            finally { activateButton.IsEnabled = true; Cursor = null; }
        }

        private void ImportFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = L.T("ไฟล์ไลเซนส์ (*.lic)|*.lic|ทุกไฟล์ (*.*)|*.*") };
            // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false,
            // and the method returns without importing anything.
            if (dialog.ShowDialog(this) != true) return;
            var o = License.ImportFile(dialog.FileName);
            ShowMessage(o.Message, o.Ok);
            if (o.Ok) Refresh(false);
        }

        private async System.Threading.Tasks.Task DeactivateAsync()
        {
            // Nothing happens unless the user confirms with OK. Cancel or closing the box aborts.
            if (MessageBox.Show(this, L.T("ยกเลิกการใช้งาน SN บนเครื่องนี้?\n\nเครื่องนี้จะเชื่อมต่อ Odoo ไม่ได้ (ถ้าหมดช่วงทดลองแล้ว) และนำ SN ไปเปิดใช้งานบนเครื่องอื่นได้ทันที — ต้องต่ออินเทอร์เน็ต"),
                    "GarnoTra Report Designer", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            deactivateButton.IsEnabled = false;
            try
            {
                var o = await License.DeactivateAsync();
                // Refresh runs first because the message line sits inside entryPanel. After
                // deactivation drops the Licensed status, that panel becomes visible and the
                // result message can be seen. While the status stays Licensed, the message stays
                // hidden.
                Refresh(false);
                ShowMessage(o.Message, o.Ok);
            }
            finally { deactivateButton.IsEnabled = true; }
        }
    }
}
