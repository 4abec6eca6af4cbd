/*
 * Shows the web panel in a WebView2 control under a native MenuStrip whose right end holds
 * minimize, full-screen and close buttons, and lays a failure view with an optional retry over it
 * when loading or the browser process fails. The constructor wires menus and controls, OnLoad
 * creates the browser core and only then subscribes to its events and navigates to PanelUrl, and
 * OnShown starts the splash. JSON messages from the page switch the native language or open
 * topmost reminder windows for waiter calls and late orders; these hold a screen-awake lease while
 * any is open, and a rising late-order count plays an alert. The update item runs a guarded check,
 * asks the user, downloads with a progress dialog, starts the installer and closes the window,
 * with every dialog going through ShowMessage.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxriVia;

// The main window: the business panel in WebView2 under a native menu that carries its own window buttons.
internal sealed class PanelWindow : Form
{
    // A reserved .example host, like DesktopUpdateClient's addresses.
    internal const string PanelUrl = "https://panel.example/";
    readonly MenuStrip menu = new() { Renderer = new DesktopChromeRenderer(), Dock = DockStyle.Top };
    readonly ToolStripMenuItem fullScreenItem, updateItem;
    readonly DesktopWindowButton minimizeButton, fullScreenButton, closeButton;
    readonly DesktopWindowButton[] windowButtons;
    readonly WebView2 webView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Hidden until ShowFailure fills its label and decides whether the retry button shows.
    /// </summary>
    readonly TableLayoutPanel failure = new() { Dock = DockStyle.Fill, Visible = false, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(246, 248, 252) };
    readonly Label failureText = new() { AutoSize = true, Anchor = AnchorStyles.Bottom, Margin = new(24) };
    readonly Button retry = new() { AutoSize = true, Anchor = AnchorStyles.Top, Visible = false };
    readonly StartupSplash splash = new();
    readonly ScreenAwake screenAwake = new();
    /// <summary>
    /// Keyed by message type, "waiterCalls" or "lateOrders"; each form's Tag holds its last count,
    /// which RefreshTexts reads back.
    /// </summary>
    readonly Dictionary<string, Form> reminders = [];
    /// <summary>
    /// The player of the latest alert; it is replaced, and the old one disposed, each time late
    /// orders rise.
    /// </summary>
    SoundPlayer? alert;
    /// <summary>
    /// The last late-order count; the alert plays only when a new count is above it, so 1 then 3
    /// plays twice, while 3 again stays silent.
    /// </summary>
    int lateOrders;
    /// <summary>
    /// updating is the update guard; fullScreen is the state that ToggleFullScreen flips.
    /// </summary>
    bool fullScreen, updating;
    /// <summary>
    /// Saved on entering full screen and restored on leaving it.
    /// </summary>
    FormBorderStyle windowedBorder;
    FormWindowState windowedState;

    // Set by the update script's restart after a failed install.
    internal bool UpdateRecovery = Environment.GetCommandLineArgs().Contains("--update-recovery");
    // Every message box goes through here (text, caption, buttons), so tests can answer it.
    internal Func<string, string, MessageBoxButtons, DialogResult> ShowMessage;

    internal bool ScreenAwakeHeld => screenAwake.Held;

    public PanelWindow()
    {
        // Texts are passed as Turkish keys; NativeLanguage.Text gives the current language's text.
        Text = NativeLanguage.Text("İşletme paneli");
        Size = new(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        ShowMessage = (text, caption, buttons) => MessageBox.Show(this, text, caption, buttons);
        // Each menu item shows the translated key, and RefreshTexts later maps that shown text
        // back to its key to translate it again.
        ToolStripMenuItem Item(string key, Action action) => new(NativeLanguage.Text(key), null, (_, _) => action());
        fullScreenItem = Item("Tam ekran", ToggleFullScreen);
        updateItem = Item("Güncellemeleri kontrol et", CheckForUpdates);
        menu.Items.Add(new ToolStripMenuItem(NativeLanguage.Text("Görünüm"), null, Item("Yenile", webView.Reload),
            Item("Yakınlaştır", () => Zoom(.1)), Item("Uzaklaştır", () => Zoom(-.1)), Item("Normal boyut", () => webView.ZoomFactor = 1), fullScreenItem));
        menu.Items.Add(new ToolStripMenuItem(NativeLanguage.Text("Ayarlar"), null, updateItem));
        // Right-aligned items line up from the right edge, so the close button goes in first.
        closeButton = new(DesktopWindowAction.Close, NativeLanguage.Text("Programı kapat"));
        fullScreenButton = new(DesktopWindowAction.FullScreen, NativeLanguage.Text("Tam ekran"));
        minimizeButton = new(DesktopWindowAction.Minimize, NativeLanguage.Text("Küçült"));
        windowButtons = [closeButton, fullScreenButton, minimizeButton];
        foreach (var button in windowButtons)
        {
            // foreach gives each iteration its own button variable, so every handler runs the
            // action of the button it is attached to.
            button.Click += (_, _) => Run(button.Action);
            menu.Items.Add(button);
        }
        retry.Text = NativeLanguage.Text("Yeniden dene");
        // Retry always loads PanelUrl, not the address that failed; before OnLoad has created the
        // core, CoreWebView2 is null and the click does nothing.
        retry.Click += (_, _) => webView.CoreWebView2?.Navigate(PanelUrl);
        // Two equal rows: the label, anchored to the bottom of the upper row, and the button,
        // anchored to the top of the lower one, meet at the middle.
        failure.RowStyles.Add(new(SizeType.Percent, 50));
        failure.RowStyles.Add(new(SizeType.Percent, 50));
        failure.Controls.Add(failureText);
        failure.Controls.Add(retry);
        // Any new navigation, retry included, hides the failure view until a later failure shows
        // it again.
        webView.NavigationStarting += (_, _) => failure.Visible = false;
        // A navigation that a newer one replaced is no failure of the panel.
        webView.NavigationCompleted += (_, e) => { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowFailure("Panel yüklenemedi. İnternet bağlantınızı kontrol edip yeniden deneyin.", true); };
        // The splash removes itself from the window and is disposed once it raises Finished.
        splash.Finished += (_, _) => { Controls.Remove(splash); splash.Dispose(); };
        // The first control added is on top and the last one docks first, under nothing.
        Controls.AddRange([splash, failure, webView, menu]);
        // The tests reach the menu items through MainMenuStrip.
        MainMenuStrip = menu;
    }

    /// <summary>
    /// Buttons are scaled before the await. If creating the core fails, no retry is offered,
    /// because the retry click needs CoreWebView2 and it would stay null.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Mono's Windows Forms has no DeviceDpi; the window's Graphics gives its DPI everywhere.
        using (var graphics = CreateGraphics())
            foreach (var button in windowButtons) button.ScaleForDpi((int)graphics.DpiX);
        try { await webView.EnsureCoreWebView2Async(); }
        catch (WebView2RuntimeNotFoundException ex) { Program.LogFailure(ex); ShowFailure("Microsoft WebView2 gerekli. Kurulum dosyasını yeniden çalıştırın.", false); return; }
        catch (Exception ex) { Program.LogFailure(ex); ShowFailure("Panel başlatılamadı. Yeniden deneyin veya programı tekrar kurun.", false); return; }
        var core = webView.CoreWebView2!;
        // A failed browser process leaves nothing that retry could reload, so the view offers no
        // retry.
        core.ProcessFailed += (_, _) => ShowFailure("Panel durdu. Programı kapatıp yeniden açın.", false);
        core.WebMessageReceived += (_, e) => OnPanelMessage(e.WebMessageAsJson);
        core.NewWindowRequested += (_, e) =>
        {
            // Links that ask for a new window open in the user's browser, never inside the panel.
            e.Handled = true;
            // UseShellExecute hands the address to the system's default handler; the returned
            // Process, which may be null, is disposed at once because nothing waits on it.
            try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Program.LogFailure(ex); ShowMessage(NativeLanguage.Text("Bağlantı açılamadı. Varsayılan tarayıcınızı kontrol edin."), Text, MessageBoxButtons.OK); }
        };
        // Navigation starts only after every handler is attached, so no message or new-window
        // request from the page goes unseen.
        core.Navigate(PanelUrl);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The recovery notice comes after the window is shown and goes through Notify, so a test's
        // ShowMessage records it.
        splash.Start();
        if (UpdateRecovery) Notify(NativeLanguage.Text("Güncelleme tamamlanamadı. Mevcut sürümünüz korunuyor."));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // No reminder, sound or wake lease outlives the window.
        foreach (var reminder in reminders.Values.ToList()) reminder.Close();
        screenAwake.Dispose();
        StopAlert();
        base.OnFormClosed(e);
    }

    // SoundPlayer leaves its stream open, so the window disposes both.
    void StopAlert()
    {
        alert?.Stream?.Dispose();
        alert?.Dispose();
    }

    void ShowFailure(string key, bool canRetry)
    {
        // key is a Turkish text; it is translated here so that RefreshTexts can later map the
        // shown text back.
        failureText.Text = NativeLanguage.Text(key);
        retry.Visible = canRetry;
        failure.Visible = true;
        // BringToFront lifts the overlay above the WebView that fills the same area.
        failure.BringToFront();
    }

    /// <summary>
    /// Rounding to two decimals keeps the steps exact: 1 + .1 gives 1.1, and two steps back give
    /// 0.9 rather than a value off in the last digit. The result is held between 0.25 and 5.
    /// </summary>
    void Zoom(double step) => webView.ZoomFactor = Math.Max(.25, Math.Min(5, Math.Round(webView.ZoomFactor + step, 2)));

    void Run(DesktopWindowAction action)
    {
        // Any action other than Minimize or FullScreen closes the window.
        if (action == DesktopWindowAction.Minimize) WindowState = FormWindowState.Minimized;
        else if (action == DesktopWindowAction.FullScreen) ToggleFullScreen();
        else Close();
    }

    void ToggleFullScreen()
    {
        // The flag flips first, so the branch and the texts below see the new mode.
        fullScreen = !fullScreen;
        if (fullScreen)
        {
            (windowedBorder, windowedState) = (FormBorderStyle, WindowState);
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal makes an already maximized window cover the taskbar too.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else (FormBorderStyle, WindowState) = (windowedBorder, windowedState);
        // Restore on the button and the shared text of button and menu item always follow the mode
        // just entered.
        fullScreenButton.Restore = fullScreen;
        fullScreenButton.Text = fullScreenItem.Text = NativeLanguage.Text(fullScreen ? "Pencere modu" : "Tam ekran");
    }

    /// <summary>
    /// Throws InvalidOperationException naming the first check that fails. It toggles full screen
    /// twice through the button, so it ends in the mode it started from. While an update runs it
    /// fails at the idle-guard check, which the update test relies on.
    /// </summary>
    internal void VerifyDesktopSettings()
    {
        static void Check(bool passed, string what) { if (!passed) throw new InvalidOperationException(what + " failed"); }
        Check(windowButtons.All(button => button.Owner == menu) && (minimizeButton.Action, fullScreenButton.Action, closeButton.Action)
            == (DesktopWindowAction.Minimize, DesktopWindowAction.FullScreen, DesktopWindowAction.Close), "Window buttons on the menu strip with their actions");
        Check(closeButton.AccessibleName == NativeLanguage.Text("Programı kapat"), "Localized accessible name of the close button");
        Check(!updating && updateItem.Enabled, "Idle update guard");
        var (border, state) = (FormBorderStyle, WindowState);
        // PerformClick goes through the button's Click handler and Run, so the wiring is checked
        // along with ToggleFullScreen.
        fullScreenButton.PerformClick();
        // Mono's X11 driver reads _NET_WM_STATE in 32-bit steps and so never reports Maximized on a 64-bit
        // system; there the maximized state cannot be read back.
        Check(FormBorderStyle == FormBorderStyle.None && (WindowState == FormWindowState.Maximized || Type.GetType("Mono.Runtime") != null) && fullScreenButton.Restore
            && fullScreenButton.Text == NativeLanguage.Text("Pencere modu") && fullScreenItem.Text == fullScreenButton.Text, "Full screen mode");
        fullScreenButton.PerformClick();
        Check(FormBorderStyle == border && WindowState == state && !fullScreenButton.Restore
            && fullScreenButton.Text == NativeLanguage.Text("Tam ekran") && fullScreenItem.Text == fullScreenButton.Text, "Return to windowed mode");
    }

    // The panel posts {"type":...} objects; anything else is ignored.
    void OnPanelMessage(string json)
    {
        // Bad input is dropped by the filter below: JsonException for text that is not JSON;
        // InvalidOperationException when the root is not an object or a property has the wrong
        // kind, such as "count":"2"; KeyNotFoundException when "type", "code" or "count" is
        // missing; FormatException when a number does not fit an int.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var type = root.GetProperty("type").GetString();
            // Unknown types, and a null type, match no case and are ignored.
            switch (type)
            {
                case "language":
                    NativeLanguage.Set(root.GetProperty("code").GetString()!);
                    RefreshTexts();
                    break;
                case "waiterCalls" or "lateOrders":
                    Remind(type, root.GetProperty("count").GetInt32());
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
    }

    // Text maps a shown translation back to its key, so each text can be refreshed in place.
    void RefreshTexts()
    {
        NativeLanguage.RefreshMenu(menu.Items);
        Text = NativeLanguage.Text(Text);
        failureText.Text = NativeLanguage.Text(failureText.Text);
        retry.Text = NativeLanguage.Text(retry.Text);
        // The list copy protects the loop if Remind changes the dictionary. Re-running Remind with
        // each stored count retitles the reminders in the new language; for late orders the count
        // is not above lateOrders, so the alert does not replay.
        foreach (var pair in reminders.ToList()) Remind(pair.Key, (int)pair.Value.Tag);
        // Invalidate makes the splash repaint in the new language.
        splash.Invalidate();
    }

    void Remind(string type, int count)
    {
        if (type == "lateOrders")
        {
            // The alert is decided before the reminder is looked up, so it plays both when a
            // reminder opens and when an open one's count rises. A count of 0 stores 0, so the
            // next count of 1 plays again.
            if (count > lateOrders)
            {
                StopAlert();
                alert = new(LateAlertSound.Create());
                alert.Play();
            }
            lateOrders = count;
        }
        reminders.TryGetValue(type, out var reminder);
        // A zero or negative count closes the reminder if there is one; its FormClosed handler
        // does the cleanup.
        if (count <= 0) { reminder?.Close(); return; }
        if (reminder == null)
        {
            reminders[type] = reminder = new() { TopMost = true, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.Manual, ClientSize = new(280, 96) };
            // Stacked upwards from the bottom-right corner of the screen.
            var area = Screen.PrimaryScreen.WorkingArea;
            // reminders.Count already includes the new form, so the first reminder sits one outer
            // height plus 16 pixels above the working area's bottom and the second sits two such
            // steps up. Positions are set only at creation.
            reminder.Location = new(area.Right - reminder.Width - 16, area.Bottom - (reminder.Height + 16) * reminders.Count);
            var label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Font = new Font(Font.FontFamily, 11) };
            label.Click += (_, _) =>
            {
                // A click brings the main window back from minimized: to Maximized in full screen,
                // since ToggleFullScreen left it Maximized, and otherwise to Normal.
                if (WindowState == FormWindowState.Minimized) WindowState = fullScreen ? FormWindowState.Maximized : FormWindowState.Normal;
                Activate();
                reminder.Close();
            };
            reminder.Controls.Add(label);
            // Closing a reminder forgets it, and the last one to close releases the wake lease.
            reminder.FormClosed += (_, _) => { reminders.Remove(type); if (reminders.Count == 0) screenAwake.Dispose(); };
            reminder.Show();
            // The lease is taken for each new reminder and released only when none are left open.
            screenAwake.Acquire();
        }
        // The count is kept in Tag for RefreshTexts.
        reminder.Tag = count;
        reminder.Text = NativeLanguage.Text(type == "waiterCalls" ? "Garson çağrıları" : "Geciken siparişler");
        // Controls[0] is the label, the only control the reminder holds.
        reminder.Controls[0].Text = count + Environment.NewLine + NativeLanguage.Text("Servis ekranını kontrol edin.");
    }

    /// <summary>
    /// Every update dialog has the same translated caption.
    /// </summary>
    DialogResult Notify(string text, MessageBoxButtons buttons = MessageBoxButtons.OK) => ShowMessage(text, NativeLanguage.Text("Tabnex güncellemesi"), buttons);

    // The update guard: one check or download at a time, with its menu item disabled meanwhile.
    async void CheckForUpdates()
    {
        // The flag catches re-entry whatever the item's state, for example a click made from
        // inside a message-box callback while the check awaits.
        if (updating) return;
        updating = true;
        updateItem.Enabled = false;
        // ToString(3) below shows major.minor.build, for example "1.1.0".
        var installed = typeof(PanelWindow).Assembly.GetName().Version;
        // True while checking, false once the user accepts the update. It chooses the error text
        // and decides whether a cancellation counts as the user cancelling.
        var checking = true;
        try
        {
            using var client = new DesktopUpdateClient();
            DesktopRelease? release;
            // The client sets no time limit of its own.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                release = await client.CheckAsync(installed, timeout.Token);
            // Null means no newer release; the return still runs finally, which releases the
            // guard.
            if (release == null) { Notify(NativeLanguage.Text("En güncel sürümü kullanıyorsunuz: ") + installed.ToString(3)); return; }
            // The format string is itself a key and is translated before formatting: {0} is the
            // new version, {1} the installed one, {2} an extra warning only when the package is
            // unsigned.
            var question = string.Format(NativeLanguage.Text("Yeni sürüm hazır: {0}\nMevcut sürüm: {1}\n\nŞimdi güncellemek ister misiniz? İndirme tamamlanınca program kapanacak ve kurulumdan sonra yeniden açılacak. Önce devam eden işlemlerinizi kaydedin. Hesabınız ve restoran verileriniz korunur.{2}"),
                release.Version, installed.ToString(3), release.Signed ? "" : NativeLanguage.Text("\nBu paket henüz kod imzalı değildir; Windows güvenlik uyarısı gösterebilir."));
            // Any answer but Yes, including the No the tests give, ends the update before anything
            // is downloaded.
            if (Notify(question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // From here on, a cancellation can only come from the Cancel button.
            checking = false;
            var text = new UpdateInstaller.ProgressText(NativeLanguage.Text("Program kapanıyor. Güncellemeden sonra yeniden başlayacak."), NativeLanguage.Text("Paket doğrulanıyor…"),
                NativeLanguage.Text("Güncelleme yükleniyor. Program otomatik yeniden başlayacak."), NativeLanguage.Text("Program yeniden başlatılıyor…"));
            // The dialog has no control box, so Cancel is the only way to stop the download; it is
            // shown modeless with this window as owner while the await keeps the message loop
            // running.
            using (var progress = new Form { Text = NativeLanguage.Text("Tabnex güncelleniyor"), FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new(420, 128) })
            using (var cancellation = new CancellationTokenSource())
            {
                var status = new Label { Text = NativeLanguage.Text("Yeni sürüm indiriliyor…"), Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleCenter };
                var bar = new ProgressBar { Dock = DockStyle.Top, Height = 22 };
                var cancel = new Button { Text = NativeLanguage.Text("İptal"), Dock = DockStyle.Bottom, Height = 32 };
                cancel.Click += (_, _) => cancellation.Cancel();
                progress.Controls.AddRange([cancel, bar, status]);
                progress.Show(this);
                // Progress<int> posts each report to the synchronization context it was created
                // on, so bar.Value is set on the UI thread.
                var setup = await client.DownloadAsync(release, new Progress<int>(percent => bar.Value = percent), cancellation.Token);
                status.Text = NativeLanguage.Text("Paket doğrulandı. Kurulum başlatılıyor…");
                cancel.Enabled = false;
                // Refresh paints the status at once, because UpdateInstaller.Start runs on this
                // thread before control goes back to the message loop.
                status.Refresh();
                UpdateInstaller.Start(setup, release, text);
            }
            // The script waits for this process to exit before it installs.
            Notify(NativeLanguage.Text("Güncelleme otomatik yüklenir. Program kapanıp yeniden başlayacak. Lütfen bekleyin."));
            // Close ends this process so the installer script can go on; finally still runs.
            Close();
        }
        catch (OperationCanceledException) when (!checking) { Notify(NativeLanguage.Text("Güncelleme iptal edildi. Mevcut sürümünüz korunuyor.")); }
        catch (Exception ex)
        {
            // Every failure is logged before the user sees a translated message.
            Program.LogFailure(ex);
            // The project's own exceptions carry Turkish texts that are keys of NativeLanguage.
            Notify(ex is InvalidDataException or InvalidOperationException ? NativeLanguage.Text(ex.Message)
                : NativeLanguage.Text(checking ? "Güncelleme kontrolü yapılamadı. İnternet bağlantınızı kontrol edip yeniden deneyin. Mevcut sürümünüz çalışmaya devam eder." : "Güncelleme kurulamadı. Mevcut sürümünüz korunuyor; daha sonra yeniden deneyin."));
        }
        finally
        {
            // Always runs, so a failed or refused update leaves the item usable again.
            updating = false;
            updateItem.Enabled = true;
        }
    }
}
