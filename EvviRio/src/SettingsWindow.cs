/*
 * Keeps one settings window per process: Present builds it on first use, or again after it has
 * been disposed, and hides it rather than closing it when the user closes it. Each Present calls
 * Refill, which reads the current values into the controls. The controls write each change
 * straight back to AppAppearance.Shared, Settings or BrowserCertificateStore.Shared. The window
 * also subscribes to those sources' Changed events, so edits made elsewhere reach the open window.
 * Those subscriptions are dropped in Dispose.
 */
namespace EvviRio;

/// <summary>
/// The one settings window, a page for each <see cref="SettingsSection"/>: Appearance, Chrome,
/// Certificates and Tabs. Every change is saved as it is made.
/// </summary>
public sealed class SettingsWindow : Form
{
    /// <summary>
    /// The instance Present reuses. It stays set after disposal, which is why Present checks
    /// IsDisposed as well as null.
    /// </summary>
    private static SettingsWindow? _shown;

    private readonly TabControl _pages = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Filled by BuildAppearance, one radio button per AppearanceMode. Refill and
    /// OnAppearanceChanged pick the button to check by looking up the current mode here.
    /// </summary>
    private readonly Dictionary<AppearanceMode, RadioButton> _modes = new();
    private readonly Label _chromeState = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
    private readonly Button _getChrome = new() { Text = "Get Chrome", AutoSize = true };
    private readonly TableLayoutPanel _certificates = new() { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
    /// <summary>
    /// The bounds come from TabLimit. A NumericUpDown throws when Value is set outside Minimum and
    /// Maximum, so Refill and OnTabLimitChanged rely on Settings.MaxAgentTabs staying within them.
    /// </summary>
    private readonly NumericUpDown _tabLimit = new() { Name = "maxAgentTabs", Minimum = TabLimit.Min, Maximum = TabLimit.Max };

    /// <summary>Shows the settings window, or brings the open one back.</summary>
    public static void Present(IWin32Window? owner)
    {
        // A form that was closed other than by the user is disposed, so a new window is built in
        // its place.
        if (_shown == null || _shown.IsDisposed) _shown = new SettingsWindow();
        // Runs before every showing, not just the first. Chrome's presence has no change event, so
        // this is the only place its label and button are brought up to date.
        _shown.Refill();
        if (!_shown.Visible) _shown.Show(owner);
        _shown.Activate();
    }

    private SettingsWindow()
    {
        Text = "Settings";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Font;
        MinimizeBox = false;
        MaximizeBox = false;
        // Sizes are given at 96 dpi and scaled to the screen. For example, 620 becomes 930 pixels
        // at 144 dpi.
        Size = new Size(LogicalToDeviceUnits(620), LogicalToDeviceUnits(420));
        MinimumSize = new Size(LogicalToDeviceUnits(480), LogicalToDeviceUnits(320));
        // Each page's Name is the section's enum text, which is the key Page later uses to find
        // it.
        foreach (SettingsSection s in Enum.GetValues(typeof(SettingsSection)))
            _pages.TabPages.Add(new TabPage(s.ToString()) { Name = s.ToString(), Padding = new Padding(LogicalToDeviceUnits(12)) });
        Controls.Add(_pages);
        BuildAppearance();
        BuildChrome();
        BuildCertificates();
        BuildTabs();
        // Attached to HandleCreated, so a recreated handle gets the title bar applied again.
        HandleCreated += (_, _) => AppAppearance.Shared.ApplyTitleBar(this);
        AppAppearance.Shared.Changed += OnAppearanceChanged;
        BrowserCertificateStore.Shared.Changed += OnCertificatesChanged;
        TabLimit.Changed += OnTabLimitChanged;
        FormClosing += (_, e) =>
        {
            // Hidden rather than closed, so the next Present brings back the same window.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    protected override void Dispose(bool disposing)
    {
        // The shared sources outlive this window, so the handlers must be removed. Otherwise those
        // sources would keep the disposed window reachable and keep calling into it.
        if (disposing)
        {
            AppAppearance.Shared.Changed -= OnAppearanceChanged;
            BrowserCertificateStore.Shared.Changed -= OnCertificatesChanged;
            TabLimit.Changed -= OnTabLimitChanged;
        }
        base.Dispose(disposing);
    }

    private TabPage Page(SettingsSection s) => _pages.TabPages[s.ToString()];

    /// <summary>A page's content: one column, a row for each control.</summary>
    private TableLayoutPanel Column(SettingsSection s)
    {
        var col = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, AutoScroll = true };
        Page(s).Controls.Add(col);
        return col;
    }

    private static void Add(TableLayoutPanel col, Control c)
    {
        col.Controls.Add(c);
        // With one column, each added control lands in the next row. The AutoSize style makes that
        // row exactly as tall as its control.
        col.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    }

    private Label Note(string s) => new()
    {
        Text = s,
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        MaximumSize = new Size(LogicalToDeviceUnits(540), 0),
        Margin = new Padding(0, 0, 0, 10),
    };

    private void BuildAppearance()
    {
        var col = Column(SettingsSection.Appearance);
        Add(col, Note("How the app and the agent's pages look. System follows the Windows setting."));
        foreach (AppearanceMode m in Enum.GetValues(typeof(AppearanceMode)))
        {
            var r = new RadioButton { Text = m.ToString(), Name = "appearance" + m, AutoSize = true };
            // CheckedChanged also fires for the button being unchecked, so only the newly checked
            // one writes the mode. Checks made by Refill or OnAppearanceChanged also pass through
            // here and write back the mode they just read.
            r.CheckedChanged += (_, _) => { if (r.Checked) AppAppearance.Shared.Mode = m; };
            _modes[m] = r;
            Add(col, r);
        }
    }

    private void BuildChrome()
    {
        var col = Column(SettingsSection.Chrome);
        Add(col, _chromeState);
        Add(col, Note("The local agent connects to Google Chrome on this PC. When Chrome is missing, the app offers once to install it."));
        _getChrome.Click += (_, _) => ChromeIntegration.OpenDownloadPage();
        Add(col, _getChrome);
    }

    private void BuildCertificates()
    {
        var col = Column(SettingsSection.Certificates);
        Add(col, Note("Website certificates you chose to remember in the browser pane. A forgotten one is asked about again on its next use."));
        _certificates.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _certificates.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Add(col, _certificates);
    }

    private void BuildTabs()
    {
        var col = Column(SettingsSection.Tabs);
        Add(col, Note($"The most tabs the agent keeps open, from {TabLimit.Min} to {TabLimit.Max}. Past it, the agent's idle tabs are closed, oldest first."));
        _tabLimit.Width = LogicalToDeviceUnits(80);
        // The comparison stops values set by Refill or OnTabLimitChanged from being written back.
        // For example, if the setting is 8, Value becomes 8, and 8 equals 8, so nothing is saved.
        _tabLimit.ValueChanged += (_, _) => { if ((int)_tabLimit.Value != Settings.MaxAgentTabs) Settings.MaxAgentTabs = (int)_tabLimit.Value; };
        Add(col, _tabLimit);
    }

    /// <summary>Reads every page from the settings again.</summary>
    private void Refill()
    {
        _modes[AppAppearance.Shared.Mode].Checked = true;
        var found = ChromeIntegration.Found;
        // Only the label and button change here. The page layout stays the same whether or not
        // Chrome is found.
        _chromeState.Text = found ? "Chrome is installed on this PC." : "Chrome was not found on this PC.";
        _getChrome.Visible = !found;
        FillCertificates();
        _tabLimit.Value = Settings.MaxAgentTabs;
    }

    private void FillCertificates()
    {
        _certificates.SuspendLayout();
        // Disposing a control removes it from its parent's collection, so the loop walks a copied
        // list. Clear then empties whatever is still there.
        foreach (Control c in _certificates.Controls.Cast<Control>().ToList()) c.Dispose();
        _certificates.Controls.Clear();
        // Row styles are cleared so the rows are counted again from zero. Each record's row index
        // is RowStyles.Count - 1; for example, the third record adds the third style and goes in
        // row 2.
        _certificates.RowStyles.Clear();
        var records = BrowserCertificateStore.Shared.Records;
        if (records.Count == 0)
            _certificates.Controls.Add(new Label { Text = "No certificates remembered.", AutoSize = true });
        foreach (var c in records)
        {
            var text = new Label
            {
                Text = c.Origin.Address + "\r\n" + c.Subject + "\r\nSHA-256 " + c.FormattedFingerprint
                     + "\r\nValid " + c.ValidFrom.ToLocalTime().ToString("d MMM yyyy") + " to " + c.ValidUntil.ToLocalTime().ToString("d MMM yyyy"),
                AutoSize = true,
                MaximumSize = new Size(LogicalToDeviceUnits(440), 0),
                Margin = new Padding(0, 0, 8, 12),
            };
            var forget = new Button { Text = "Forget", Name = "forget " + c.Origin.Address, AutoSize = true };
            // The foreach variable is a fresh one in each pass, so each button forgets its own
            // record.
            forget.Click += (_, _) => BrowserCertificateStore.Shared.Forget(c);
            _certificates.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _certificates.Controls.Add(text, 0, _certificates.RowStyles.Count - 1);
            _certificates.Controls.Add(forget, 1, _certificates.RowStyles.Count - 1);
        }
        _certificates.ResumeLayout();
    }

    // The sources may raise these off the UI thread.
    private void OnAppearanceChanged() => Ui.Post(() => { if (!IsDisposed) { _modes[AppAppearance.Shared.Mode].Checked = true; AppAppearance.Shared.ApplyTitleBar(this); } });
    // Posted even on the UI thread: a Forget button is still in its Click when the list is rebuilt.
    private void OnCertificatesChanged() { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(FillCertificates)); }
    private void OnTabLimitChanged() => Ui.Post(() => { if (!IsDisposed) _tabLimit.Value = Settings.MaxAgentTabs; });
}
