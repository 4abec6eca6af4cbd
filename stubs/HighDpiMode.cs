// Stand-in for Application.SetHighDpiMode and HighDpiMode, which .NET Framework 4.8 lacks (they came
// with .NET Core 3.0). On net48 the DPI mode is fixed by the application manifest before any code runs,
// so this only keeps the call in ApplicationConfiguration compiling and reports that nothing was set.
namespace System.Windows.Forms;

internal enum HighDpiMode { PerMonitorV2 = 3 }

internal static class HighDpiModeStub
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
