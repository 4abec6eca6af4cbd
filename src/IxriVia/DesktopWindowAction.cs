/*
 * Lists the three window commands: minimize, full screen and close.
 */
namespace IxriVia;

internal enum DesktopWindowAction { Minimize, FullScreen, Close }
