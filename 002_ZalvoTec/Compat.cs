// Members the sources call that net48 lacks and no package supplies; each behaves as its .NET counterpart.
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>The process DPI modes of .NET's WinForms.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

/// <summary>In the global namespace, so the extensions apply wherever the sources call them.</summary>
static class ApplicationCompat
{
    extension(Application)
    {
        /// <summary>As in .NET: asks for the DPI mode and says whether it was set. Mono scales
        /// nothing per monitor, so only DpiUnaware is what the process already has.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.DpiUnaware;
    }
}
