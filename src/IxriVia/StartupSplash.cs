/*
 * A full-window control that paints the embedded brand image centred above a localized loading
 * caption. It raises Finished once, 350 ms after Start is called. Dispose releases the copied
 * bitmap and the timer.
 */
using System.Reflection;

namespace IxriVia;

// A dependency-free native splash: no URL/network dependency and no extra file to ship.
internal sealed class StartupSplash : Control
{
    private readonly Timer timer = new() { Interval = 350 };
    private readonly Image brand;
    public event EventHandler? Finished;

    public StartupSplash()
    {
        DoubleBuffered = true; Dock = DockStyle.Fill; AccessibleName = "Tabnex yükleniyor";
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxriVia.Brand.png") ?? throw new InvalidOperationException("Brand resource missing");
        // Image.FromStream needs its stream kept open, so the image is copied into a Bitmap before
        // the resource stream closes.
        using var source = Image.FromStream(resource); brand = new Bitmap(source);
        // The timer is stopped first, so each Start produces only one Finished.
        timer.Tick += (_, _) => { timer.Stop(); Finished?.Invoke(this, EventArgs.Empty); };
    }

    public void Start() => timer.Start();

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics; graphics.Clear(Color.FromArgb(246, 248, 252));
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // Width is capped at 240 px or 42% of the control, and height keeps the aspect ratio. For
        // example, a 600x300 image in an 800 px wide control draws at 240x120.
        var size = Math.Min(240, Width * .42f); var height = size * brand.Height / brand.Width; var x = (Width - size) / 2f; var y = (Height - height) / 2f - 28;
        graphics.DrawImage(brand, x, y, size, height);
        using var font = new Font("Segoe UI", 10); using var brush = new SolidBrush(Color.FromArgb(100, 116, 139));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(NativeLanguage.Text("Yükleniyor…"), font, brush, new RectangleF(16, y + height + 18, Width - 32, 30), format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); brand.Dispose(); }
        base.Dispose(disposing);
    }
}
