using System.IO;
using System.Reflection;
using EvviRio;
using Microsoft.Web.WebView2.Core;

namespace Tests;

/// <summary>The settings window and the rules of appearance, agent origin and the Chrome offer.</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsWindowChangesTheTabLimitAndForgetsACertificate()
    {
        // 64 hex characters is the length of a SHA-256 fingerprint, and the validity period spans
        // the present.
        var cert = new BrowserCertificate { Host = "site.test", Port = 8443, Fingerprint = new string('a', 64), Subject = "CN=site.test",
            ValidFrom = DateTime.UtcNow.AddDays(-1), ValidUntil = DateTime.UtcNow.AddDays(30) };
        BrowserCertificateStore.Shared.Remember(cert);
        var raised = 0;
        TabLimit.Changed += () => raised++;
        UiThread.Run(() =>
        {
            SettingsWindow.Present(null);
            var w = Application.OpenForms.OfType<SettingsWindow>().Single();
            var limit = (NumericUpDown)w.Controls.Find("maxAgentTabs", true).Single();
            limit.Text = "99";                // typed past the maximum
            // Reading Value commits the typed text, clamped to the maximum, and this must raise
            // TabLimit.Changed exactly once.
            _ = limit.Value;
            w.Controls.OfType<TabControl>().Single().SelectTab(nameof(SettingsSection.Certificates));
            ((Button)w.Controls.Find("forget " + cert.Origin.Address, true).Single()).PerformClick();
        });
        Assert.Equal(TabLimit.Max, Settings.MaxAgentTabs);
        Assert.Equal(1, raised);
        Assert.DoesNotContain(BrowserCertificateStore.Shared.Records, r => r.Origin == cert.Origin);
        // The list follows the store asynchronously, hence the wait.
        UiThread.WaitFor(() => Application.OpenForms.OfType<SettingsWindow>().Single().Controls.Find("forget " + cert.Origin.Address, true).Length == 0,
            what: "the certificate list to follow the store");
    }

    [Fact]
    public void AnUnreadableSettingsFileIsKeptAsideByTheNextSave()
    {
        // Settings caches the file in _s. Clearing it makes the next access read the file again.
        var store = typeof(Settings).GetField("_s", BindingFlags.NonPublic | BindingFlags.Static)!;
        var loaded = store.GetValue(null);
        var path = Path.Combine(Settings.SettingsDir, "settings.json");
        // A string where maxAgentTabs takes a number makes the file unreadable.
        const string text = "{\"agents\":[{\"label\":\"Work\",\"url\":\"https://w.test/ui/\"}],\"maxAgentTabs\":\"many\"}";
        Directory.CreateDirectory(Settings.SettingsDir);
        File.WriteAllText(path, text);
        store.SetValue(null, null);   // read again, as at the next start
        try
        {
            // Any save will do. The unreadable text must be moved aside unchanged rather than
            // overwritten.
            Settings.AppearanceMode = "dark";
            Assert.Equal(text, File.ReadAllText(path + ".unreadable"));
        }
        finally
        {
            store.SetValue(null, loaded);
            Settings.AppearanceMode = "light";
            File.Delete(path + ".unreadable");
        }
    }

    [Theory]
    [InlineData("light", AppearanceMode.Light, CoreWebView2PreferredColorScheme.Light)]
    [InlineData("dark", AppearanceMode.Dark, CoreWebView2PreferredColorScheme.Dark)]
    [InlineData("system", AppearanceMode.System, CoreWebView2PreferredColorScheme.Auto)]
    public void AppearanceModeRoundTrips(string setting, AppearanceMode mode, CoreWebView2PreferredColorScheme scheme)
    {
        Settings.AppearanceMode = setting;
        Assert.Equal(mode, AppAppearance.Shared.Mode);
        Assert.Equal(scheme, AppAppearance.Shared.ColorScheme);
        var changes = 0;
        Action count = () => changes++;
        AppAppearance.Shared.Changed += count;
        // Each change of Mode raises Changed, so flipping away and back counts 2 and leaves the
        // setting as it was.
        AppAppearance.Shared.Mode = mode == AppearanceMode.Dark ? AppearanceMode.Light : AppearanceMode.Dark;
        AppAppearance.Shared.Mode = mode;
        AppAppearance.Shared.Changed -= count;
        Assert.Equal(setting, Settings.AppearanceMode);
        Assert.Equal(2, changes);
    }

    /// <summary>
    /// A URL is permitted only when scheme, host and port all match; path and fragment don't
    /// matter. No port means the default 443, not 8443, and a null on either side refuses.
    /// </summary>
    [Theory]
    [InlineData("https://a.test:8443/ui/#/chat/1", "https://a.test:8443/ui/", true)]
    [InlineData("http://a.test:8443/ui/", "https://a.test:8443/ui/", false)]
    [InlineData("https://b.test:8443/ui/", "https://a.test:8443/ui/", false)]
    [InlineData("https://a.test/ui/", "https://a.test:8443/ui/", false)]
    [InlineData(null, "https://a.test:8443/ui/", false)]
    [InlineData("https://a.test:8443/ui/", null, false)]
    public void PermitsOnlyTheAgentsOrigin(string? url, string? agent, bool permitted) =>
        Assert.Equal(permitted, AgentAppearanceBridge.Permits(url == null ? null : new Uri(url), agent == null ? null : new Uri(agent)));

    /// <summary>
    /// Requires the same origin, the session-files endpoint, and action download or archive
    /// anywhere in the query.
    /// </summary>
    [Theory]
    [InlineData("https://a.test:8443/ui/api/session-files?action=download&chat=1", true)]
    [InlineData("https://a.test:8443/ui/api/session-files?chat=1&action=archive", true)]
    [InlineData("https://a.test:8443/ui/api/session-files?action=delete", false)]
    [InlineData("https://a.test:8443/ui/api/chats?action=download", false)]
    [InlineData("https://b.test:8443/ui/api/session-files?action=download", false)]
    public void ConversationFilesAreTheAgentsSessionFiles(string url, bool expected) =>
        Assert.Equal(expected, FileDrag.IsConversationFile(new Uri(url), new Uri("https://a.test:8443/ui/")));

    /// <summary>
    /// A file right inside chrome_drag_2 under the temp path counts; another folder or a deeper
    /// file does not.
    /// </summary>
    [Theory]
    [InlineData("chrome_drag_2/f.txt", true)]
    [InlineData("other/f.txt", false)]
    [InlineData("chrome_drag/sub/f.txt", false)]
    public void DragOutsAreFilesInTheDownloadersTempFolders(string path, bool expected) =>
        Assert.Equal(expected, FileDrag.IsDragOut(Path.Combine(Path.GetTempPath(), path)));

    [Fact]
    public void ChromeOfferIsMadeOnceAndOnlyWithoutChrome()
    {
        // A set, so a dialog seen on several ticks counts once.
        var offers = new HashSet<Form>();
        var path = Environment.GetEnvironmentVariable("PATH");
        UiThread.Run(() =>
        {
            // Answers "Not now" to every offer that appears.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (_, _) =>
            {
                // The timer keeps ticking during a dialog's modal loop, which lets it answer the
                // dialog.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    if (offers.Add(f)) f.DialogResult = DialogResult.Cancel;
            };
            t.Start();
            try
            {
                // Needs chromium on this machine's PATH. With Chrome found, nothing is offered and
                // the flag stays clear.
                Assert.True(ChromeIntegration.Found);   // this machine's chromium, on the PATH
                ChromeIntegration.OfferIfNeeded(null);
                Assert.False(Settings.ChromeOfferShown);
                // An empty PATH hides Chrome, and of the two calls only the first may offer.
                Environment.SetEnvironmentVariable("PATH", "");
                ChromeIntegration.OfferIfNeeded(null);
                ChromeIntegration.OfferIfNeeded(null);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); t.Dispose(); }
        });
        Assert.Single(offers);
        Assert.True(Settings.ChromeOfferShown);
    }
}
