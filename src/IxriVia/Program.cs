/*
 * Starts the desktop window, or handles one of two command-line switches that run a check and exit
 * instead. One switch confirms the WebView2 runtime can be found; the other opens and closes the
 * main window once and writes a pass or failure report to the temp folder. Normal runs send
 * startup and UI-thread exceptions to a log file and an error box.
 */
using System.IO;
using System.Windows.Forms;

namespace IxriVia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Hidden runtime check that reports whether the WebView2 runtime is available.
        if (Environment.GetCommandLineArgs().Contains("--verify-runtime"))
        {
            // Exits with code 0 when the installed runtime version can be read and 2 when the
            // query throws; the process ends before any UI setup.
            try { _ = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); Environment.Exit(0); }
            catch { Environment.Exit(2); }
        }

        ApplicationConfiguration.Initialize();
        // Hidden entry point that opens and closes the main window to verify
        // its desktop settings and writes the result to a temporary file.
        if (Environment.GetCommandLineArgs().Contains("--verify-desktop"))
        {
            try
            {
                using var verifier = new PanelWindow();
                verifier.Show();
                verifier.VerifyDesktopSettings();
                verifier.Close();
                // Closing the window must clear ScreenAwakeHeld; if it does not, the catch writes
                // this message to the report and exits with 8.
                if (verifier.ScreenAwakeHeld) throw new Exception("Display wake lease was not released on close");
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "ixrivia-desktop-verification.txt"),
                    "Native window controls, accessible close, update guard and fullscreen/window settings passed");
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "ixrivia-desktop-verification.txt"), ex.ToString());
                Environment.Exit(8);
            }
            // Returns without starting the message loop.
            return;
        }
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process. The handler and the catch below then both log the error and show the error box.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportStartupFailure(e.Exception);
        try { Application.Run(new PanelWindow()); }
        catch (Exception ex) { ReportStartupFailure(ex); }
    }
    /// <summary>
    /// Appends the exception to the local startup log before any message box is shown.
    /// </summary>
    internal static void LogFailure(Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxriVia", "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "startup.log"), DateTimeOffset.Now.ToString("O") + " " + exception + Environment.NewLine);
        }
        catch { }
    }

    private static void ReportStartupFailure(Exception exception)
    {
        LogFailure(exception);
        MessageBox.Show("Tabnex başlatılamadı. Güncel kurulum dosyasını yeniden çalıştırın. Sorun sürerse %LOCALAPPDATA%\\IxriVia\\Logs\\startup.log dosyasını destek ekibine iletin.", "Tabnex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
