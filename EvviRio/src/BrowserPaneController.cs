using System.Drawing.Drawing2D;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace EvviRio;

/// <summary>
/// The browser pane: the tabs that agents and the user browse in. A tab strip of the viewed
/// conversation's tabs and the user's own, an address bar with back, forward and reload, the find
/// bar, and the pages stacked below with the current one in front. Agents reach it through the
/// control API; <see cref="MainForm"/> decides when the pane itself shows.
/// </summary>
public sealed class BrowserPaneController : UserControl
{
    /// <summary>What <see cref="Present"/> achieved: the tab in front, its conversation on
    /// view, the pane visible, and this app the active one.</summary>
    public sealed record Presentation(bool Shown, bool Viewed, bool PaneVisible, bool AppActive);

    /// <summary>Agent activity in a conversation (null: none given) and whether it opened a
    /// session explicitly. Returns whether the pane opened for it.</summary>
    public Func<string?, bool, bool>? OnAgentActivity;
    /// <summary>A request to reveal the pane for a conversation. Returns whether it is visible.</summary>
    public Func<string?, bool>? OnPresentRequest;

    public FindBar Find { get; }
    public string? ViewedConversation { get; private set; }
    public IReadOnlyList<BrowserTab> Tabs => _tabs;
    public int AgentTabCount => _tabs.Count(t => t.IsAgentTab);

    readonly List<BrowserTab> _tabs = new();
    BrowserTab? _current;
    /// <summary>The tab last in front per conversation, so switching back restores it.</summary>
    readonly Dictionary<string, string> _lastShown = new();
    /// <summary>Tabs the tab limit closed, so an agent asking for one learns why.</summary>
    readonly HashSet<string> _closedByLimit = new();
    readonly BrowserCertificatePrompts _prompts = new();

    readonly ToolStrip _strip = new();
    readonly Dictionary<BrowserTab, ToolStripButton[]> _stripItems = new();
    readonly TextBox _address = new();
    readonly Button _back, _forward, _reload;
    readonly Label _download = new();
    readonly Panel _host = new() { Dock = DockStyle.Fill, BackColor = SystemColors.Window };
    readonly Control _cursor = new() { BackColor = Color.Black, Visible = false };
    readonly ToolTip _tips = new();
    readonly Action _limitChanged;

    public BrowserPaneController()
    {
        Dock = DockStyle.Fill;
        _prompts.Window = FindForm;

        _strip.GripStyle = ToolStripGripStyle.Hidden;
        _strip.Dock = DockStyle.Top;
        _strip.ShowItemToolTips = true;

        _back = MakeButton("←", (_, _) => _current?.UserGo(true), "Back");
        _forward = MakeButton("→", (_, _) => _current?.UserGo(false), "Forward");
        _reload = MakeButton("↻", (_, _) => _current?.UserReload(), "Reload");
        _address.Dock = DockStyle.Fill;
        _address.Margin = new Padding(3, 2, 3, 2);
        _address.KeyDown += AddressKeyDown;
        _download.AutoSize = true;
        _download.Visible = false;
        _download.ForeColor = SystemColors.GrayText;
        _download.Margin = new Padding(3, 6, 3, 0);

        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 5, RowCount = 1, Padding = new Padding(6, 2, 6, 2),
        };
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        for (var i = 0; i < 3; i++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.Controls.Add(_back, 0, 0);
        toolbar.Controls.Add(_forward, 1, 0);
        toolbar.Controls.Add(_reload, 2, 0);
        toolbar.Controls.Add(_address, 3, 0);
        toolbar.Controls.Add(_download, 4, 0);

        // The whole page is searched (empty scope), in whichever tab is in front.
        Find = new FindBar("", () => _current?.View) { OnClosed = () => { try { _current?.View.Focus(); } catch { } } };

        // An arrow-shaped control drawn above the pages: the agent's cursor.
        _cursor.Size = new Size(LogicalToDeviceUnits(14), LogicalToDeviceUnits(21));
        using (var arrow = new GraphicsPath())
        {
            float w = _cursor.Width, h = _cursor.Height;
            arrow.AddPolygon(new[] { new PointF(0, 0), new PointF(0, h * 0.8f), new PointF(w * 0.3f, h * 0.6f),
                new PointF(w * 0.5f, h), new PointF(w * 0.65f, h * 0.93f), new PointF(w * 0.45f, h * 0.55f), new PointF(w, h * 0.55f) });
            _cursor.Region = new Region(arrow);
        }
        _host.Controls.Add(_cursor);
        _host.Resize += (_, _) => { if (Settings.BrowserZoom <= 0) ApplyZoomToAll(); };

        // Docking is resolved in reverse order of adding: the strip on top, the toolbar, the find
        // bar, then the pages fill the rest.
        Controls.Add(_host);
        Controls.Add(Find);
        Controls.Add(toolbar);
        Controls.Add(_strip);

        _limitChanged = () => Ui.Post(() => EnforceLimit(null));
        TabLimit.Changed += _limitChanged;
        RefreshChrome();
    }

    Button MakeButton(string text, EventHandler onClick, string tip)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(LogicalToDeviceUnits(30), LogicalToDeviceUnits(24)),
            Margin = new Padding(1, 1, 1, 1), TabStop = false,
        };
        b.Click += onClick;
        _tips.SetToolTip(b, tip);
        return b;
    }

    // ---- tabs ------------------------------------------------------------------

    /// <summary>Opens an agent tab. It comes to the front or reveals the pane only when told to.</summary>
    public BrowserTab CreateTab(string? url, string? id, TabOwner? owner, bool activate, bool revealPane)
    {
        var tab = Open(url, id, owner, userOpened: false);
        if (revealPane) OnPresentRequest?.Invoke(owner?.Key);
        if (activate) Select(tab);
        return tab;
    }

    /// <summary>Opens a tab of the user's own, in front.</summary>
    public void OpenUserTab(string url) => Select(Open(url, null, null, userOpened: true));

    BrowserTab Open(string? url, string? id, TabOwner? owner, bool userOpened)
    {
        var tab = new BrowserTab(id ?? Guid.NewGuid().ToString("N").Substring(0, 8))
        {
            Owner = owner,
            UserOpened = userOpened,
        };
        tab.PresentCertificate = _prompts.Enqueue;
        tab.Downloads.OnChange = () => { if (tab == _current) RefreshChrome(); };
        _tabs.Add(tab);
        _host.Controls.Add(tab.View);
        _host.Controls.SetChildIndex(tab.View, _host.Controls.Count - 1);   // behind the one in front
        ControlServer.LogLine($"[pane] tab {tab.Id} opened" + (owner == null ? "" : $" for {owner.Label}"));
        _ = StartAsync(tab);
        if (!string.IsNullOrEmpty(url)) tab.Navigate(url!, _ => { });
        RefreshStrip();
        return tab;
    }

    async Task StartAsync(BrowserTab tab)
    {
        try
        {
            await tab.InitAsync(await WebEnv.GetAsync());
            var core = tab.View.CoreWebView2!;
            // Find and zoom keys pressed on the page (the tab's key hooks post them here).
            core.WebMessageReceived += (_, ev) =>
            {
                try
                {
                    if (AgentViewController.ZoomKeyDirection(ev.WebMessageAsJson) is { } d)
                    { if (d == 0) ZoomReset(); else Zoom(d); return; }
                    Find.HandleKeyMessage(ev.WebMessageAsJson);
                }
                catch (Exception e) { ControlServer.LogLine("[pane] message: " + e.Message); }
            };
            core.DocumentTitleChanged += (_, _) => RefreshStrip();
            core.NavigationStarting += (_, _) => { if (tab == _current) RefreshChrome(); };
            core.NavigationCompleted += (_, _) => { if (tab == _current) { RefreshChrome(); Find.RerunSearch(); } };
            core.HistoryChanged += (_, _) => { if (tab == _current) RefreshChrome(); };
            ApplyZoom(tab);
            if (tab == _current) RefreshChrome();
        }
        catch (Exception e) { ControlServer.LogLine($"[pane] tab {tab.Id} did not start: {e.Message}"); }
    }

    public BrowserTab? Tab(string id) => _tabs.FirstOrDefault(t => t.Id == id);

    public void CloseTab(string id)
    {
        if (Tab(id) is not { } tab) return;
        var index = VisibleTabs().IndexOf(tab);
        _tabs.Remove(tab);
        _host.Controls.Remove(tab.View);
        tab.Dispose();
        ControlServer.LogLine($"[pane] tab {id} closed");
        if (tab == _current)
        {
            _current = null;
            var rest = VisibleTabs();
            if (rest.Count > 0) Select(rest[Math.Max(0, Math.Min(index, rest.Count) - 1)]);
        }
        RefreshStrip();
        RefreshChrome();
    }

    public void CloseCurrentTab() { if (_current != null) CloseTab(_current.Id); }

    /// <summary>Tabs on the strip: the viewed conversation's and those nobody owns.</summary>
    List<BrowserTab> VisibleTabs() =>
        _tabs.Where(t => t.Owner == null || t.Owner.Key == (ViewedConversation ?? "")).ToList();

    /// <summary>Brings the tab to the front, first switching to its conversation if needed.</summary>
    void Select(BrowserTab tab)
    {
        if (tab.Owner != null && tab.Owner.Key != (ViewedConversation ?? "")) ShowConversation(tab.Owner.Key);
        _current = tab;
        _address.Modified = false;
        _lastShown[ViewedConversation ?? ""] = tab.Id;
        tab.View.BringToFront();
        BrowserTab.KeepVisibleToChromium(tab.View);
        PlaceCursor(tab);
        RefreshStrip();
        RefreshChrome();
        Find.RerunSearch();
    }

    // ---- conversations ---------------------------------------------------------

    /// <summary>Shows the conversation's tabs, with the one it last had in front.</summary>
    public void ShowConversation(string key)
    {
        ViewedConversation = key;
        var visible = VisibleTabs();
        var keep = _lastShown.TryGetValue(key, out var id) ? visible.FirstOrDefault(t => t.Id == id) : null;
        keep ??= visible.Contains(_current!) ? _current : visible.OrderByDescending(t => t.LastTouched).FirstOrDefault();
        if (keep != null) Select(keep);
        else { _current = null; _cursor.Visible = false; RefreshStrip(); RefreshChrome(); }
    }

    /// <summary>Reveals the pane for the tab's conversation, then shows that conversation and the tab.</summary>
    public Presentation Present(BrowserTab tab)
    {
        var paneVisible = OnPresentRequest?.Invoke(tab.Owner?.Key) ?? false;
        Select(tab);
        var viewed = tab.Owner == null || tab.Owner.Key == ViewedConversation;
        return new Presentation(paneVisible && _current == tab && viewed, viewed, paneVisible, Form.ActiveForm != null);
    }

    /// <summary>
    /// An agent acted in the tab: it counts as touched, its conversation hears of it, and the tab
    /// limit is applied (never to this tab). Returns whether the pane opened.
    /// </summary>
    public bool AgentTouched(BrowserTab tab, bool explicitSession)
    {
        tab.LastTouched = DateTime.UtcNow;
        var opened = OnAgentActivity?.Invoke(tab.Owner?.Key, explicitSession) ?? false;
        // A pane that just opened for this activity, or one with nothing in front, shows what the
        // agent is doing.
        if ((opened || _current == null) && VisibleTabs().Contains(tab)) Select(tab);
        EnforceLimit(tab.Id);
        RefreshStrip();
        return opened;
    }

    // ---- the tab limit ---------------------------------------------------------

    void EnforceLimit(string? keeping)
    {
        var picks = TabLimit.Evictions(
            _tabs.Select(t => new TabLimit.Tab(t.Id, t.IsAgentTab, t == _current, t.InFlight > 0, t.LastTouched)),
            Settings.MaxAgentTabs, DateTime.UtcNow, keeping);
        foreach (var id in picks)
        {
            _closedByLimit.Add(id);
            ControlServer.LogLine($"[pane] tab {id} closed by the agent tab limit ({Settings.MaxAgentTabs})");
            CloseTab(id);
        }
    }

    /// <summary>Why a tab an agent asks for is gone, when the tab limit closed it; null otherwise.</summary>
    public string? ClosedByLimitNote(string id) => _closedByLimit.Contains(id)
        ? $"session {id} was closed because the agent tab limit ({Settings.MaxAgentTabs}) was reached; " +
          "the least recently used agent tabs close first. Open a new one with POST /session."
        : null;

    // ---- what the API reads ----------------------------------------------------

    /// <summary>Every tab, or only those of <paramref name="ownerKey"/> when given.</summary>
    public List<Dictionary<string, object>> SessionSummaries(string? ownerKey) =>
        _tabs.Where(t => ownerKey == null || t.Owner?.Key == ownerKey)
            .Select(t => new Dictionary<string, object>
            {
                ["session_id"] = t.Id,
                ["url"] = t.Url,
                ["title"] = t.Title,
                ["owner"] = t.Owner?.Label ?? "",
                ["viewed"] = t == _current,
            }).ToList();

    // ---- the agent cursor ------------------------------------------------------

    /// <summary>
    /// Moves the drawn cursor onto the target (found with <see cref="PageScripts.Locate"/>),
    /// then proceeds. Proceeds at once when the cursor is off or the target is not found.
    /// </summary>
    public void CursorApproach(BrowserTab tab, Dictionary<string, object> target, bool typing, Action proceed)
    {
        if (!Settings.ShowAgentCursor || tab.View.CoreWebView2 == null) { proceed(); return; }
        _ = ApproachAsync(tab, target, typing, proceed);
    }

    async Task ApproachAsync(BrowserTab tab, Dictionary<string, object> target, bool typing, Action proceed)
    {
        PointF? to = null;
        try
        {
            var json = await tab.View.CoreWebView2!.ExecuteScriptAsync(PageScripts.Locate(target!, typing));
            var found = Json.ParseObject(JsonSerializer.Deserialize<string>(json));
            if (Json.Bool(found, "ok") && Json.Num(found, "x") is { } x && Json.Num(found, "y") is { } y)
            {
                // The page reports CSS pixels; the view shows them zoomed and DPI-scaled.
                var scale = (float)(tab.View.ZoomFactor * LogicalToDeviceUnits(1000) / 1000.0);
                to = new PointF((float)x * scale, (float)y * scale);
            }
        }
        catch (Exception e) { ControlServer.LogLine($"[tab {tab.Id}] cursor: {e.Message}"); }
        if (to is not { } end) { proceed(); return; }
        var start = tab.CursorPoint ?? new PointF(end.X, Math.Max(0, end.Y - LogicalToDeviceUnits(60)));
        if (tab != _current || !Visible) { tab.CursorPoint = end; proceed(); return; }
        // A short glide, then the action.
        const int steps = 12;
        var step = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, _) =>
        {
            var f = (float)++step / steps;
            tab.CursorPoint = new PointF(start.X + (end.X - start.X) * f, start.Y + (end.Y - start.Y) * f);
            PlaceCursor(tab);
            if (step < steps) return;
            timer.Stop();
            timer.Dispose();
            proceed();
        };
        timer.Start();
    }

    void PlaceCursor(BrowserTab tab)
    {
        if (tab != _current || tab.CursorPoint is not { } p || !Settings.ShowAgentCursor) { _cursor.Visible = false; return; }
        _cursor.Location = Point.Round(p);
        _cursor.Visible = true;
        _cursor.BringToFront();
    }

    public void HideAgentCursor()
    {
        foreach (var tab in _tabs) tab.CursorPoint = null;
        _cursor.Visible = false;
    }

    // ---- the pane's face ------------------------------------------------------

    public void FocusAddressBar()
    {
        _address.Focus();
        _address.SelectAll();
    }

    void AddressKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || string.IsNullOrWhiteSpace(_address.Text)) return;
        e.Handled = e.SuppressKeyPress = true;
        _address.Modified = false;
        var typed = _address.Text;
        if (_current == null) Select(Open(null, null, null, userOpened: true));
        _current!.UserNavigate(typed);
        try { _current.View.Focus(); } catch { }
    }

    void RefreshStrip()
    {
        var visible = VisibleTabs();
        foreach (var gone in _stripItems.Keys.Where(t => !visible.Contains(t)).ToList())
        {
            foreach (var item in _stripItems[gone]) { _strip.Items.Remove(item); item.Dispose(); }
            _stripItems.Remove(gone);
        }
        foreach (var tab in visible)
        {
            if (!_stripItems.TryGetValue(tab, out var items))
            {
                var t = tab;
                items = new[]
                {
                    new ToolStripButton("", null, (_, _) => Select(t)),
                    new ToolStripButton("✕", null, (_, _) => CloseTab(t.Id)) { ToolTipText = "Close tab (Ctrl+W)" },
                };
                _strip.Items.AddRange(items);
                _stripItems[tab] = items;
            }
            var title = string.IsNullOrEmpty(tab.Title) ? "New tab" : tab.Title;
            items[0].Text = title.Length > 28 ? title.Substring(0, 27) + "…" : title;
            items[0].ToolTipText = title + (tab.Owner == null ? "" : $" — {tab.Owner.Label}");
            items[0].Checked = tab == _current;
        }
    }

    void RefreshChrome()
    {
        var tab = _current;
        string url = "";
        bool back = false, forward = false;
        try
        {
            if (tab?.View.CoreWebView2 is { } core) { url = tab.Url; back = core.CanGoBack; forward = core.CanGoForward; }
        }
        catch { }
        // What the user is typing stays until they press Enter or switch tabs, and what they
        // selected in the bar to type over stays while the bar has the focus.
        if (!_address.Modified && !(_address.Focused && _address.SelectionLength > 0)) _address.Text = url == "about:blank" ? "" : url;
        _back.Enabled = back;
        _forward.Enabled = forward;
        _reload.Enabled = tab != null;
        var last = tab?.Downloads.Records.LastOrDefault();
        _download.Visible = last != null;
        if (last != null) _download.Text = $"⬇ {last.Filename} — {last.State}";
        RefreshStrip();
    }

    // ---- zoom -----------------------------------------------------------------

    /// <summary>
    /// The one zoom level of every tab: the saved one, or with none saved, the level that lays a
    /// page out at <see cref="Settings.BrowserLayoutWidth"/> in the pane's width (never above 100%).
    /// </summary>
    double CurrentZoom => Settings.BrowserZoom > 0 ? Settings.BrowserZoom
        : _host.Width <= 0 ? 1.0
        : Math.Max(Settings.ZoomSteps[0], Math.Min(1.0, _host.Width / (Settings.BrowserLayoutWidth * LogicalToDeviceUnits(1000) / 1000.0)));

    public void Zoom(int direction)
    {
        Settings.BrowserZoom = Settings.NextZoom(CurrentZoom, direction);
        ApplyZoomToAll();
    }

    /// <summary>Back to no saved zoom: pages fit the layout width again.</summary>
    public void ZoomReset()
    {
        Settings.BrowserZoom = 0;
        ApplyZoomToAll();
    }

    public void ApplyZoomToAll()
    {
        foreach (var tab in _tabs) ApplyZoom(tab);
        if (_current != null) PlaceCursor(_current);
    }

    void ApplyZoom(BrowserTab tab)
    {
        var z = CurrentZoom;
        try { if (Math.Abs(tab.View.ZoomFactor - z) >= 0.001) tab.View.ZoomFactor = z; }
        catch (Exception e) { ControlServer.LogLine($"[tab {tab.Id}] zoom: {e.Message}"); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            TabLimit.Changed -= _limitChanged;
            foreach (var tab in _tabs.ToList()) tab.Dispose();
            _tabs.Clear();
        }
        base.Dispose(disposing);
    }
}
