// Stand-in for Application.SetHighDpiMode and HighDpiMode, which .NET Framework 4.8 lacks. There the
// application manifest fixes the DPI mode, so this keeps the call compiling and reports nothing was set.
namespace System.Windows.Forms;

internal enum HighDpiMode { PerMonitorV2 = 3 }

internal static class HighDpiModeStub
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
