// Members the sources call that net48 lacks and no package supplies; each behaves as its .NET counterpart.
global using static ApplicationCompat;
using System.Drawing;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>The process DPI modes of .NET's WinForms.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

/// <summary>In the global namespace, so the extensions apply wherever the sources call them.</summary>
static class ApplicationCompat
{
    /// <summary>
    /// .NET's Control.LogicalToDeviceUnits, which Mono's WinForms lacks: a 96-dpi length in this
    /// screen's pixels. Mono draws every window at the screen's DPI, so that is the device DPI.
    /// Imported with "using static" so the controls' unqualified calls find it.
    /// </summary>
    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi.Value / 96.0);

    static readonly Lazy<float> ScreenDpi = new(() => { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; });

    extension(Control control)
    {
        public int LogicalToDeviceUnits(int value) => ApplicationCompat.LogicalToDeviceUnits(value);
    }

    extension(Application)
    {
        /// <summary>As in .NET: asks for the DPI mode and says whether it was set. Mono scales
        /// nothing per monitor, so only DpiUnaware is what the process already has.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.DpiUnaware;
    }
}
