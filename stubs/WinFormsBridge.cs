// Stand-in for the Windows Forms DPI API that Debian's Mono WinForms lacks (Control.DeviceDpi, the DpiChanged event and its arguments).
global using static System.Windows.Forms.WinFormsBridge;

namespace System.Windows.Forms;

public sealed class DpiChangedEventArgs(int deviceDpiOld, int deviceDpiNew) : EventArgs
{
    public int DeviceDpiOld => deviceDpiOld;
    public int DeviceDpiNew => deviceDpiNew;
}

internal static class WinFormsBridge
{
    // The screen's DPI: X11 reports one DPI for the whole screen and never changes it while running.
    internal static int DeviceDpi { get; } = (int)Graphics.FromHwnd(IntPtr.Zero).DpiX;
    internal static event EventHandler<DpiChangedEventArgs> DpiChanged { add { } remove { } }
}
