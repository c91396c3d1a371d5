using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace EvviRio;

/// <summary>
/// Chrome on this PC: whether it is installed, and the one-time offer to install it.
/// </summary>
public static class ChromeIntegration
{
    public const string DownloadPage = "https://www.google.com/chrome/";

    /// <summary>
    /// Whether Chrome is installed: registered under App Paths as Chrome's installer does, or a
    /// Chrome or Chromium program on the PATH.
    /// </summary>
    public static bool Found
    {
        get
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
                    if (key?.GetValue("") is string path && File.Exists(path)) return true;
                }
                catch { }
            }
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                foreach (var name in new[] { "chrome.exe", "google-chrome", "chromium", "chromium-browser" })
                {
                    try { if (dir.Length > 0 && File.Exists(Path.Combine(dir, name))) return true; }
                    catch { }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Offers to install Chrome, once per PC and only when it is missing. Either answer counts
    /// as the offer made.
    /// </summary>
    public static void OfferIfNeeded(IWin32Window? owner)
    {
        if (Settings.ChromeOfferShown || Found) return;
        Settings.ChromeOfferShown = true;
        if (Dialogs.Confirm(owner, "Install Google Chrome?",
                "Chrome was not found on this PC. The local agent can connect to Chrome once it is installed.",
                "Get Chrome", "Not now"))
            OpenDownloadPage();
    }

    public static void OpenDownloadPage()
    {
        try { _ = Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true }); }
        catch (Exception e) { ControlServer.LogLine("[chrome] could not open the download page: " + e.Message); }
    }
}
