/*
 * Supplies custom-drawn window buttons, a menu-strip renderer and an installer updater.
 * DesktopWindowButton paints close, minimize and full-screen glyphs from its own size and state,
 * and shares its rounded-rectangle helper with DesktopChromeRenderer. DesktopUpdateClient fetches
 * a small JSON manifest, and DesktopRelease.Parse validates it. A release returned by CheckAsync
 * is what DownloadAsync expects. DownloadAsync streams the installer into a fresh temporary
 * folder, checking its length and SHA-256 as it goes.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxriVia;

/// <summary>
/// Draws its own face in OnPaint rather than using an image; Action picks the glyph and gives the
/// close variant its red hover colors.
/// </summary>
sealed class DesktopWindowButton : ToolStripButton
{
    readonly DesktopWindowAction action;
    bool restore;

    internal DesktopWindowAction Action => action;

    /// <summary>
    /// Setting Restore repaints at once, so the full-screen glyph switches between a single box and
    /// overlapping windows.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Restore { get => restore; set { restore = value; Invalidate(); } }

    internal DesktopWindowButton(DesktopWindowAction action, string label)
    {
        this.action = action;
        AutoSize = false;
        AutoToolTip = false;
        DisplayStyle = ToolStripItemDisplayStyle.Image;
        Alignment = ToolStripItemAlignment.Right;
        AccessibleRole = AccessibleRole.PushButton;
        Text = label;
        // Starts at the 96 DPI base size of 34 by 27 pixels.
        ScaleForDpi(96);
    }
    internal void ScaleForDpi(int dpi)
    {
        // Scales by dpi / 96 with a floor of 1. At 144 DPI, 34 becomes 51, and 27 gives 40.5,
        // which Math.Round sends to the even 40.
        int Scale(int value) => Math.Max(1, (int)Math.Round(value * dpi / 96d));
        Size = new(Scale(34), Scale(27));
        Margin = new(Scale(1), 0, Scale(1), 0);
    }
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // AutoToolTip is off, so the tooltip and the screen-reader name are copied from Text here
        // on every change.
        AccessibleName = Text;
        ToolTipText = Text;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // Takes the scale from the actual size against the 34 by 27 base, using the smaller ratio
        // so glyphs keep their proportions if the button is stretched.
        float scale = Math.Min(Width / 34f, Height / 27f);
        // Insetting by half a scale unit keeps the border pen, which is one scale unit wide,
        // inside the item.
        RectangleF bounds = new(0.5f * scale, 0.5f * scale, Width - scale, Height - scale);
        bool active = Enabled && (Selected || Pressed);
        bool close = action == DesktopWindowAction.Close, contrast = SystemInformation.HighContrast;
        // These are the resting colors, and the blocks below override them in order. Disabled
        // beats pressed, and high contrast beats everything.
        Color top = Color.White, bottom = close ? Color.FromArgb(247, 240, 240) : Color.FromArgb(246, 248, 251), border = close ? Color.FromArgb(231, 218, 221) : Color.FromArgb(221, 228, 236), foreground = close ? Color.FromArgb(189, 118, 119) : Color.FromArgb(117, 129, 150);
        if (close && active)
        {
            top = Color.FromArgb(244, 119, 118);
            bottom = Color.FromArgb(217, 69, 80);
            border = Color.FromArgb(213, 71, 81);
            foreground = Color.White;
        }
        // When pressed, the top takes the old bottom color and the bottom goes slightly darker,
        // giving a sunken look.
        if (Pressed)
        {
            top = bottom;
            bottom = ControlPaint.Dark(bottom, .08f);
        }
        if (!Enabled)
        {
            foreground = Color.FromArgb(177, 184, 195);
            top = bottom = Color.FromArgb(245, 246, 248);
        }
        if (contrast)
        {
            Color fill = active ? SystemColors.Highlight : SystemColors.Control;
            bottom = fill;
            top = fill;
            border = SystemColors.WindowText;
            foreground = !Enabled ? SystemColors.GrayText : active ? SystemColors.HighlightText : SystemColors.ControlText;
        }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Minimize and full-screen draw no plate while idle. Only close, hover or press, or high
        // contrast fills the rounded background.
        if (close || active || contrast)
        {
            using var path = Rounded(bounds, 7 * scale);
            using var brush = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical);
            using var pen = new Pen(border, Math.Max(1, scale));
            graphics.FillPath(brush, path);
            graphics.DrawPath(pen, path);
            // The highlight line under the top edge is skipped when pressed and in high contrast,
            // where only system colors are used.
            if (!contrast && !Pressed)
            {
                using var shine = new Pen(Color.FromArgb(175, Color.White), Math.Max(1, scale));
                graphics.DrawLine(shine, bounds.Left + 7 * scale, bounds.Top + 1.5f * scale, bounds.Right - 7 * scale, bounds.Top + 1.5f * scale);
            }
        }
        // Pressing nudges the glyph down by half a scale unit.
        float cx = Width / 2f, cy = Height / 2f + (Pressed ? .5f * scale : 0);
        using var icon = new Pen(foreground, 1.6f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (action)
        {
            case DesktopWindowAction.Close:
                graphics.DrawLine(icon, cx - 4 * scale, cy - 4 * scale, cx + 4 * scale, cy + 4 * scale);
                graphics.DrawLine(icon, cx + 4 * scale, cy - 4 * scale, cx - 4 * scale, cy + 4 * scale);
                break;
            case DesktopWindowAction.Minimize:
                graphics.DrawLine(icon, cx - 5 * scale, cy + 1.5f * scale, cx + 5 * scale, cy + 1.5f * scale);
                break;
            case DesktopWindowAction.FullScreen:
                if (Restore)
                {
                    // The restore glyph is an open corner for the rear window, plus a small
                    // rounded square in front of it, offset down and left.
                    graphics.DrawLines(icon, new PointF[] { new(cx - 2 * scale, cy - 5 * scale), new(cx + 5 * scale, cy - 5 * scale), new(cx + 5 * scale, cy + 2 * scale) });
                    using var back = Rounded(new(cx - 5 * scale, cy - 2 * scale, 7 * scale, 7 * scale), 1.1f * scale);
                    graphics.DrawPath(icon, back);
                }
                else
                {
                    using var box = Rounded(new(cx - 5 * scale, cy - 5 * scale, 10 * scale, 10 * scale), 1.8f * scale);
                    graphics.DrawPath(icon, box);
                }
                break;
        }
        // Shows a focus cue only while keyboard focus is inside the owning strip, inset 3 pixels
        // from the plate.
        if (Selected && Owner?.ContainsFocus == true)
        {
            var rectangle = Rectangle.Round(bounds);
            rectangle.Inflate(-3, -3);
            ControlPaint.DrawFocusRectangle(graphics, rectangle, foreground, top);
        }
    }
    /// <summary>
    /// The caller owns and disposes the returned path. Arcs run clockwise from the top-left corner.
    /// The diameter is clamped to the shorter side, so a 20 by 10 rectangle with radius 7 uses
    /// diameter 10 and becomes a pill instead of overlapping arcs.
    /// </summary>
    internal static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Restyles only MenuStrip instances; other tool strips fall through to the professional renderer's
/// default drawing.
/// </summary>
sealed class DesktopChromeRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not MenuStrip){ base.OnRenderToolStripBackground(e); return; }
        var bounds = e.ToolStrip.ClientRectangle;
        // LinearGradientBrush rejects an empty rectangle, so a collapsed strip paints nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        Color first = SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(252, 253, 255);
        Color second = SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(239, 242, 246);
        using var brush = new LinearGradientBrush(bounds, first, second, LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(brush, bounds);
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not MenuStrip){ base.OnRenderToolStripBorder(e); return; }
        using var pen = new Pen(SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(220, 226, 234));
        // Only a bottom hairline is drawn, separating the menu from the content below it.
        e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
    }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item.Owner is not MenuStrip){ base.OnRenderMenuItemBackground(e); return; }
        // Idle items get no background and leave the strip gradient visible.
        if (!e.Item.Selected && !e.Item.Pressed) return;
        // Insets the plate by 1 pixel horizontally and 2 vertically inside the item bounds.
        using var path = DesktopWindowButton.Rounded(new(1, 2, e.Item.Width - 2, e.Item.Height - 4), 6);
        using var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(246, 249, 253));
        using var pen = new Pen(SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(221, 228, 236));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // In high contrast, selected text uses HighlightText to stay readable on the Highlight
        // fill. Otherwise, enabled and disabled items get fixed grey-blue shades.
        if (e.Item.Owner is MenuStrip)
            e.TextColor = SystemInformation.HighContrast ? e.Item.Selected ? SystemColors.HighlightText : SystemColors.ControlText : e.Item.Enabled ? Color.FromArgb(95, 110, 130) : Color.FromArgb(159, 168, 181);
        base.OnRenderItemText(e);
    }
}

/// <summary>
/// Holds one validated manifest entry. Sha256 is stored as lowercase hex, and Bytes is the exact
/// expected installer size.
/// </summary>
sealed record DesktopRelease(Version Version, string Sha256, long Bytes, bool Signed)
{
    /// <summary>
    /// A missing property or wrong JSON type throws from the JsonDocument accessors, and each
    /// failed check throws InvalidDataException with a user-facing message.
    /// </summary>
    internal static DesktopRelease Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version) || version.Build < 0 || version.Revision >= 0) throw new InvalidDataException("Geçersiz sürüm bilgisi.");
        // The url and platform fields must equal fixed values. DownloadAsync itself always
        // requests InstallerUrl, not this field.
        if (root.GetProperty("url").GetString() != "/downloads/IxriVia-Setup.exe" || root.GetProperty("platform").GetString() != "windows-x64") throw new InvalidDataException("Geçersiz güncelleme adresi.");
        string sha = root.GetProperty("sha256").GetString() ?? "";
        // Requires exactly 64 hex characters, the length of a SHA-256 digest written in hex.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) throw new InvalidDataException("Geçersiz paket doğrulama bilgisi.");
        long bytes = root.GetProperty("bytes").GetInt64();
        // Accepts sizes from 1,024 to 95,000,000 bytes inclusive.
        if (bytes is < 1024 or > 95_000_000) throw new InvalidDataException("Geçersiz paket boyutu.");
        return new(version, sha.ToLowerInvariant(), bytes, root.GetProperty("signed").GetBoolean());
    }
}
/// <summary>
/// Owns one HttpClient shared by both requests; disposing the client disposes it.
/// </summary>
sealed class DesktopUpdateClient : IDisposable
{
    internal const string ManifestUrl = "https://updates.example/downloads/windows.json";
    internal const string InstallerUrl = "https://updates.example/downloads/IxriVia-Setup.exe";
    readonly HttpClient http;
    internal DesktopUpdateClient(HttpMessageHandler? handler = null)
    {
        // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode. When a
        // handler is passed in, its own redirect setting applies instead. With no timeout,
        // cancellation comes only from the token.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("IxriVia-Desktop-Updater/1.0");
        http.DefaultRequestHeaders.CacheControl = new() { NoCache = true };
    }
    internal async Task<DesktopRelease?> CheckAsync(Version installed, CancellationToken cancellation)
    {
        // The Unix-seconds query, together with the no-cache header, makes each check request a
        // distinct URL.
        using var response = await http.GetAsync(ManifestUrl + "?check=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            // The size is checked before writing, so a manifest over 16,384 bytes throws even if
            // it arrives in a single read.
            if (output.Length + read > 16_384) throw new InvalidDataException("Güncelleme bilgisi çok büyük.");
            output.Write(buffer, 0, read);
        }
        // Encoding.GetString keeps a UTF-8 byte-order mark as U+FEFF, so it is trimmed before
        // parsing.
        var release = DesktopRelease.Parse(System.Text.Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF'));
        var current = new Version(installed.Major, installed.Minor, Math.Max(0, installed.Build));
        // Returns null when the manifest version is equal to or older than the installed one.
        return release.Version > current ? release : null;
    }
    internal async Task<string> DownloadAsync(DesktopRelease release, IProgress<int>? progress, CancellationToken cancellation)
    {
        // Each download gets a new GUID-named folder, so CreateNew below cannot collide and
        // cleanup can remove the whole folder.
        string folder = Path.Combine(Path.GetTempPath(), "IxriVia-Update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "IxriVia-Setup.exe");
        // If anything below fails, including cancellation, the using scopes close the file first;
        // the catch then deletes the folder and rethrows.
        try
        {
            using var response = await http.GetAsync(InstallerUrl + "?version=" + release.Version, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // Rejects the download early when the server declares a different length. A missing
            // Content-Length is left to the streaming checks.
            if (response.Content.Headers.ContentLength is { } length && length != release.Bytes) throw new InvalidDataException("Paket boyutu eşleşmiyor.");
            using var input = await response.Content.ReadAsStreamAsync(cancellation);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long total = 0; int previous = -1; int read;
                while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    total += read;
                    // Stops as soon as the stream goes past the expected size, instead of writing
                    // the rest.
                    if (total > release.Bytes) throw new InvalidDataException("Paket boyutu aşıldı.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Computes a whole percent by integer division, so 50,000 of 200,000 bytes
                    // reports 25. Repeats are suppressed, so progress receives each value once.
                    int percent = (int)(total * 100 / release.Bytes);
                    if (percent != previous) { progress?.Report(percent); previous = percent; }
                }
                // Both the length and the digest must match. The comparison ignores case because
                // ToHexString yields uppercase while Sha256 is lowercase.
                if (total != release.Bytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("İndirilen paket doğrulanamadı. Mevcut sürümünüz korunuyor.");
            }
            // Writes a Zone.Identifier alternate data stream with ZoneId 3, the Internet zone, so
            // Windows treats the installer as downloaded from the web.
            if (OperatingSystem.IsWindows()) await File.WriteAllTextAsync(path + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3\nHostUrl=" + InstallerUrl + "\n", cancellation);
            return path;
        }
        catch { Directory.Delete(folder, true); throw; }
    }
    public void Dispose() => http.Dispose();
}
