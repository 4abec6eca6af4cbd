/*
 * Applies process-wide WinForms visual styles, GDI+ text rendering default and per-monitor DPI
 * awareness.
 */
using IxriVia;
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
