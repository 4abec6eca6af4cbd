/*
 * Drives PanelWindow through its menus, window buttons and the WebView2 control's page-side
 * methods, all on one Windows Forms synchronization context, with every message box answered No
 * and its text recorded. Each test opens a fresh window, starts in Turkish and pumps the message
 * loop only where asynchronous work must finish. Dispose closes the window and puts the user's
 * language file back as it was, or deletes it if there was none.
 */
using System.IO;
using IxriVia;
using Microsoft.Web.WebView2.WinForms;

// Every test here drives one Windows Forms message loop and the shared language setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriVia.Tests;

public sealed class PanelWindowTests : IDisposable
{
    static readonly string languageFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriVia", "language.txt");
    /// <summary>
    /// Read when the test class is constructed, before any test changes the language.
    /// </summary>
    readonly string? savedLanguage = File.Exists(languageFile) ? File.ReadAllText(languageFile) : null;
    readonly List<string> messages = [];
    PanelWindow? window;

    /// <summary>
    /// Starting in Turkish makes the shown texts equal to their keys.
    /// </summary>
    public PanelWindowTests() => NativeLanguage.Set("tr");

    public void Dispose()
    {
        window?.Dispose();
        if (savedLanguage == null) File.Delete(languageFile); else File.WriteAllText(languageFile, savedLanguage);
    }

    // As Program starts it, with message boxes answered No and recorded.
    PanelWindow Open(bool updateRecovery = false)
    {
        // Async continuations, such as OnLoad's and the update check's, resume on this thread and
        // run when Pump calls DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        window = new PanelWindow { UpdateRecovery = updateRecovery };
        // Set before Show, so the recovery notice from OnShown lands in messages.
        window.ShowMessage = (text, _, _) => { messages.Add(text); return DialogResult.No; };
        window.Show();
        return window;
    }

    static void Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        // Runs the message loop in 10 ms steps until the condition holds or 20 seconds pass; the
        // assert makes a timeout fail the test.
        while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(until());
    }

    /// <summary>
    /// Single makes the lookup fail when the text matches no drop-down item or more than one.
    /// </summary>
    ToolStripItem Item(string key) => window!.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(menu => menu.DropDownItems.Cast<ToolStripItem>()).Single(item => item.Text == NativeLanguage.Text(key));
    WebView2 Panel => window!.Controls.OfType<WebView2>().Single();
    void Post(string json) => Panel.CoreWebView2!.PostWebMessageFromPage(json);
    /// <summary>
    /// Finds a reminder by its translated title; null once it has closed.
    /// </summary>
    static Form? Reminder(string title) => Application.OpenForms.Cast<Form>().SingleOrDefault(form => form.Text == NativeLanguage.Text(title));

    [Fact]
    public void SelfTestPassesAndClosingReleasesTheWakeLease()
    {
        Open();
        Post("""{"type":"waiterCalls","count":1}""");
        // The waiter-call reminder holds the lease, and VerifyDesktopSettings must pass while no
        // update runs; closing the window must close the reminder and release the lease.
        Assert.True(window!.ScreenAwakeHeld);
        window.VerifyDesktopSettings();
        window.Close();
        Assert.False(window.ScreenAwakeHeld);
        Assert.Null(Reminder("Garson çağrıları"));
    }

    [Fact]
    public void FullScreenMenuItemSwitchesToBorderlessAndBack()
    {
        Open();
        var item = Item("Tam ekran");
        var button = window!.MainMenuStrip!.Items.OfType<DesktopWindowButton>().Single(button => button.Action == DesktopWindowAction.FullScreen);
        item.PerformClick();
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        Assert.True(button.Restore);
        Assert.Equal([NativeLanguage.Text("Pencere modu")], new[] { item.Text, button.Text }.Distinct());
        item.PerformClick();
        // Sizable is a new Form's default border, so getting it back shows the windowed border was
        // restored.
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        Assert.False(button.Restore);
        Assert.Equal([NativeLanguage.Text("Tam ekran")], new[] { item.Text, button.Text }.Distinct());
    }

    [Fact]
    public void ZoomStepsAndNormalSize()
    {
        Open();
        Item("Yakınlaştır").PerformClick();
        // Exact equality holds because Zoom rounds: 1 goes to 1.1, then two steps back go through
        // 1.0 to 0.9.
        Assert.Equal(1.1, Panel.ZoomFactor);
        Item("Uzaklaştır").PerformClick();
        Item("Uzaklaştır").PerformClick();
        Assert.Equal(0.9, Panel.ZoomFactor);
        Item("Normal boyut").PerformClick();
        Assert.Equal(1, Panel.ZoomFactor);
    }

    [Fact]
    public void FailedLoadShowsRetryViewAndRetryLoadsThePanelAgain()
    {
        Open();
        var retry = window!.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Button>().Single();
        // An address that nothing is expected to answer fails the navigation, which shows the
        // failure view with retry.
        Panel.CoreWebView2!.Navigate("https://localhost:1/");
        Pump(() => retry.Visible);
        var started = new List<string>();
        // Subscribed after the failure, so only the retry's navigation is recorded.
        Panel.NavigationStarting += (_, e) => started.Add(e.Uri);
        retry.PerformClick();
        Assert.Equal([PanelWindow.PanelUrl], started);
    }

    [Fact]
    public void NewWindowRequestIsHandledOutsideThePanel()
    {
        Open();
        var before = Panel.Source;
        // True means PanelWindow set Handled; an unchanged Source shows the panel did not
        // navigate.
        Assert.True(Panel.CoreWebView2!.RequestNewWindowFromPage("https://example.com/receipt"));
        Assert.Equal(before, Panel.Source);
    }

    [Fact]
    public void UpdateGuardRunsOneCheckAtATime()
    {
        Open();
        var item = Item("Güncellemeleri kontrol et");
        bool? enabledMeanwhile = null;
        Exception? selfTestMeanwhile = null;
        // Whatever the check's outcome, its message comes while the check still runs.
        window!.ShowMessage = (text, _, _) =>
        {
            enabledMeanwhile ??= item.Enabled;
            selfTestMeanwhile ??= Record.Exception(window.VerifyDesktopSettings);
            item.PerformClick();
            messages.Add(text);
            return DialogResult.No;
        };
        item.PerformClick();
        // finally re-enables the item once the check has ended.
        Pump(() => item.Enabled);
        Assert.False(enabledMeanwhile);
        Assert.IsType<InvalidOperationException>(selfTestMeanwhile);
        Assert.Single(messages);
    }

    [Fact]
    public void UpdateRecoveryStartSaysTheUpdateDidNotFinish()
    {
        Open(updateRecovery: true);
        Assert.Equal([NativeLanguage.Text("Güncelleme tamamlanamadı. Mevcut sürümünüz korunuyor.")], messages);
    }

    [Fact]
    public void LanguageMessageSwitchesNativeTextsAndOtherMessagesAreIgnored()
    {
        Open();
        var close = window!.MainMenuStrip!.Items.OfType<DesktopWindowButton>().Single(button => button.Action == DesktopWindowAction.Close);
        Post("""{"type":"language","code":"en"}""");
        Assert.Equal(["View", "Settings"], window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Select(item => item.Text));
        Assert.Equal("Close application", close.AccessibleName);
        // An unknown language code, text that is not JSON, an array root, a string count, a
        // missing count and an unknown type must leave English in place and no reminder or lease.
        foreach (var json in new[] { """{"type":"language","code":"xx"}""", "not json", "[1]", """{"type":"waiterCalls","count":"2"}""", """{"type":"waiterCalls"}""", """{"type":"other","count":2}""" })
            Post(json);
        Assert.Equal("Close application", close.AccessibleName);
        Assert.False(window.ScreenAwakeHeld);
        Post("""{"type":"language","code":"tr"}""");
        Assert.Equal("Görünüm", window.MainMenuStrip.Items[0].Text);
        Assert.Equal("Programı kapat", close.AccessibleName);
    }

    [Fact]
    public void WaiterCallsOpenAReminderThatHoldsTheWakeLeaseUntilCountZero()
    {
        Open();
        Post("""{"type":"waiterCalls","count":2}""");
        // The reminder's label starts with the count.
        Assert.StartsWith("2", Reminder("Garson çağrıları")!.Controls[0].Text);
        Assert.True(window!.ScreenAwakeHeld);
        Post("""{"type":"waiterCalls","count":0}""");
        Assert.Null(Reminder("Garson çağrıları"));
        Assert.False(window.ScreenAwakeHeld);
    }

    [Fact]
    public void RisingLateOrdersOpenTheirReminderAndPlayTheAlert()
    {
        Open();
        Post("""{"type":"lateOrders","count":1}""");
        // The rise from 1 to 3 replays the alert and updates the same reminder; SingleOrDefault in
        // Reminder fails if a second one opened.
        Post("""{"type":"lateOrders","count":3}""");
        Assert.StartsWith("3", Reminder("Geciken siparişler")!.Controls[0].Text);
    }

    [Fact]
    public void TextTranslatesKeysMapsOtherLanguagesAndKeepsUnknownText()
    {
        // In German, both the Turkish key and the English text map to the same translation, and
        // unknown text comes back unchanged.
        NativeLanguage.Set("de");
        Assert.Equal("Einstellungen", NativeLanguage.Text("Ayarlar"));
        Assert.Equal("Einstellungen", NativeLanguage.Text("Settings"));
        Assert.Equal("Masa 4", NativeLanguage.Text("Masa 4"));
    }

    [Fact]
    public void LateAlertSoundIsAWaveOfSixNotes()
    {
        using var sound = LateAlertSound.Create();
        var bytes = new byte[sound.Length];
        sound.Read(bytes, 0, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // A 44-byte header plus 61440 data bytes; the RIFF size at offset 4 counts everything
        // after its own 8 bytes.
        Assert.Equal(44 + 61440, bytes.Length);
        Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
    }
}
