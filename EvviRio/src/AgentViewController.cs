using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvviRio;

/// <summary>
/// The main view: the one embedded WebView2 pointed at
/// the active agent, plus the direct-manipulation chrome above it (bridge dot, agent popup
/// with +/-, config menu, reload, update pill, pane toggle).
/// </summary>
public sealed class AgentViewController : UserControl
{
    private readonly System.Windows.Forms.ComboBox _agentPopup = new();
    private readonly Label _dot = new();
    private readonly ToolTip _tips = new();
    private readonly Button _updateBtn = new();
    private readonly Button _zoomOut = new();
    private readonly Button _zoomLevel = new();
    private readonly Button _zoomIn = new();

    public Action<string>? OpenInBrowserPane;
    public Action<int>? OnSwitchAgent;
    public Action? OnAddAgent;
    public Action? OnRemoveAgent;
    public Action? OnManageAgents;
    public Action? OnSettings;
    public Action? OnToggleBrowser;
    private bool _applyingZoom;      // we set ZoomFactor; don't read it back
    private AgentAppearanceBridge? _appearance;
    private bool _navigating;        // any navigation in flight — skip zoom bookkeeping
    public Action? OnUpdateTap;
    private bool _ready, _suppressPick, _showingLocalPage;
    private ulong _navId;            // WebErrorStatus carries no URL — match failures by NavigationId.
    public Action<string>? OnConversationChange;

    public Microsoft.Web.WebView2.WinForms.WebView2 WebView { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// In-page Ctrl+shortcut hook for zoom, alongside the find/replace hook. WebView2's own
    /// accelerator keys are disabled, so this script reports the Ctrl +/-/0 chords up to the
    /// host, which applies one shared zoom to the whole agent pane.
    /// </summary>
    public const string ZoomKeyHook = """

    document.addEventListener('keydown', function(e){
      if (!e.ctrlKey || e.altKey || e.metaKey) return;
      var k = e.key, d = (k === '=' || k === '+') ? 1 : (k === '-' || k === '_') ? -1 : (k === '0') ? 0 : null;
      if (d === null) return;
      e.preventDefault(); e.stopPropagation();
      try { window.chrome.webview.postMessage({bratania:'zoom', dir:d}); } catch (err) {}
    }, true);
""";
    /// <summary>Raised after the user has trusted an agent's certificate.</summary>
    public Action? OnTrusted;

    public string? ViewedConversation { get; private set; }
    public FindBar Find { get; private set; } = null!;

    public AgentViewController()
    {
        Dock = DockStyle.Fill;
        MinimumSize = new Size(440, 0);
        BuildChrome();
    }

    /// <summary>
    /// The chrome is one TableLayoutPanel row docked on top; the WebView fills its own
    /// panel below it, with the find bar between them.
    /// </summary>
    private void BuildChrome()
    {
        _dot.Text = "●"; _dot.AutoSize = true; _dot.ForeColor = SystemColors.GrayText;
        _dot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _dot.Margin = new Padding(4, 5, 2, 0);
        _tips.SetToolTip(_dot, "Browser bridge");

        _agentPopup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        _agentPopup.Dock = DockStyle.Fill;
        _agentPopup.Margin = new Padding(3, 1, 3, 1);
        _agentPopup.SelectedIndexChanged += (_, _) => { if (!_suppressPick) OnSwitchAgent?.Invoke(_agentPopup.SelectedIndex); };

        var add = MakeButton("+", (_, _) => OnAddAgent?.Invoke(), "Add agent", 30);
        var remove = MakeButton("–", (_, _) => OnRemoveAgent?.Invoke(), "Disconnect this agent", 30);
        var manage = MakeButton("☰", (_, _) => OnManageAgents?.Invoke(),
            "Manage agents: names, addresses, connection test (Ctrl+Shift+A)", 30);
        var settings = MakeButton("\uE713", (_, _) => OnSettings?.Invoke(), "Settings (Ctrl+,)", 30);
        settings.Font = new Font("Segoe MDL2 Assets", 9f);
        settings.AccessibleName = "Settings";
        var reload = MakeButton("↻", (_, _) => Reload(), "Reload", 30);
        var browser = MakeButton("▐ Browser", (_, _) => OnToggleBrowser?.Invoke(), "Show/hide the browser pane (Ctrl+B)", 86);

        _updateBtn.Visible = false;
        _updateBtn.AutoSize = true;
        _updateBtn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _updateBtn.MinimumSize = new Size(LogicalToDeviceUnits(180), LogicalToDeviceUnits(24));
        _updateBtn.Margin = new Padding(1, 1, 1, 1);
        _updateBtn.TabStop = false;
        _updateBtn.UseMnemonic = false;
        _updateBtn.FlatStyle = FlatStyle.Flat;
        _updateBtn.ForeColor = Color.White;
        _updateBtn.BackColor = Indigo;
        _updateBtn.FlatAppearance.BorderSize = 0;
        _updateBtn.Font = new Font(Font, FontStyle.Bold);
        _updateBtn.Click += (_, _) => OnUpdateTap?.Invoke();
        _tips.SetToolTip(_updateBtn, "A newer Bratania Agent is available — click to download, install and relaunch");

        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 10, RowCount = 1,
            Padding = new Padding(6, 4, 6, 2),
        };
        toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));                       // bridge dot
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));                   // agent popup
        for (var i = 2; i < 10; i++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.Controls.Add(_dot, 0, 0);
        toolbar.Controls.Add(_agentPopup, 1, 0);
        toolbar.Controls.Add(add, 2, 0);
        toolbar.Controls.Add(remove, 3, 0);
        toolbar.Controls.Add(manage, 4, 0);
        toolbar.Controls.Add(settings, 5, 0);
        toolbar.Controls.Add(reload, 6, 0);
        toolbar.Controls.Add(_updateBtn, 7, 0);
        toolbar.Controls.Add(BuildZoomPill(), 8, 0);
        toolbar.Controls.Add(browser, 9, 0);

        // WebView in its own Fill panel; the find bar and the toolbar dock above it.
        var rest = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Window };
        rest.Controls.Add(WebView);
        // When the find bar closes, focus returns to the page. The Focus call can throw once the
        // view is gone, so errors are ignored.
        Find = new FindBar("#chatBody", () => WebView) { OnClosed = () => { try { WebView.Focus(); } catch { } } };
        // Docking is resolved in reverse order of adding. The toolbar is added last so it takes
        // the top edge, the find bar sits under it, and the panel fills the rest.
        Controls.Add(rest);
        Controls.Add(Find);
        Controls.Add(toolbar);
    }

    private Button MakeButton(string text, EventHandler onClick, string tip, int width)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(LogicalToDeviceUnits(width), LogicalToDeviceUnits(24)),
            Margin = new Padding(1, 1, 1, 1), TabStop = false,
        };
        b.Click += onClick;
        _tips.SetToolTip(b, tip);
        return b;
    }

    // ----- Zoom control --------------------------------------------------

    /// <summary>
    /// Build the zoom segmented control: flat −, % and + buttons side by side in a
    /// flow panel.
    /// </summary>
    private Control BuildZoomPill()
    {
        void Seg(Button button, string text, Font? font, int width, string tip, Action act)
        {
            button.Text = text;
            if (font != null) button.Font = font;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = SystemColors.ControlDark;
            button.BackColor = SystemColors.Control;
            button.MinimumSize = new Size(LogicalToDeviceUnits(width), LogicalToDeviceUnits(24));
            button.Size = button.MinimumSize;
            button.Margin = new Padding(0, 1, 0, 1);
            button.TabStop = false;
            button.UseMnemonic = false;   // "%" is a literal, not an accelerator
            button.Click += (_, _) => act();
            _tips.SetToolTip(button, tip);
        }

        var f = new Font("Segoe MDL2 Assets", 9f);
        Seg(_zoomOut, "\uE71F", f, 28, "Zoom out (Ctrl+-)", () => Zoom(-1));
        Seg(_zoomLevel, "100%", null, 52, "Actual size (Ctrl+0)", ZoomReset);
        Seg(_zoomIn, "\uE8A3", f, 28, "Zoom in (Ctrl+=)", () => Zoom(1));

        var pill = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(4, 0, 4, 0), Padding = new Padding(0),
        };
        pill.Controls.AddRange(new Control[] { _zoomOut, _zoomLevel, _zoomIn });
        RefreshZoomControl();
        return pill;
    }

    /// <summary>Step the agent pane's scale by <paramref name="direction"/> (+1 in, -1 out).</summary>
    public void Zoom(int direction) => SetZoom(Settings.NextZoom(Settings.AgentZoom, direction));

    /// <summary>Back to 100%.</summary>
    public void ZoomReset() => SetZoom(1.0);

    private void SetZoom(double z)
    {
        Settings.AgentZoom = z;
        ApplyZoom();
        RefreshZoomControl();
    }

    /// <summary>
    /// Push <see cref="Settings.AgentZoom"/> onto the WebView's ZoomFactor. Takes effect
    /// immediately on the current document and is retained across navigations; re-applied on
    /// each commit in case a load reset it. Guarded so our own assignment doesn't echo back
    /// through <see cref="WebView"/>'s ZoomFactorChanged and get stored.
    /// </summary>
    private void ApplyZoom()
    {
        if (WebView.CoreWebView2 == null) return;
        var z = Settings.AgentZoom;
        // A difference under 0.001 counts as equal, so rounding noise in ZoomFactor does not
        // trigger a write. The write is also skipped before the core exists; InitAsync applies the
        // zoom later.
        if (Math.Abs(WebView.ZoomFactor - z) < 0.001) return;
        _applyingZoom = true;
        try { WebView.ZoomFactor = z; }
        catch (Exception e) { ControlServer.LogLine("[agent-ui] zoom failed: " + e.Message); }
        finally { _applyingZoom = false; }
    }

    /// <summary>Refresh the pill's % label and step-button enabled states from the stored zoom.</summary>
    private void RefreshZoomControl()
    {
        var z = Settings.AgentZoom;
        // For example, a stored zoom of 1.25 shows as "125%", and 0.9 shows as "90%".
        _zoomLevel.Text = $"{(int)Math.Round(z * 100)}%";
        // The 0.001 slack lets the step buttons grey out exactly at the first and last ZoomSteps
        // entries despite floating-point error.
        _zoomOut.Enabled = z > Settings.ZoomSteps[0] + 0.001;
        _zoomIn.Enabled = z < Settings.ZoomSteps[^1] - 0.001;
    }

    /// <summary>
    /// Parse the zoom key-hook's postMessage; a non-zoom (or malformed) message returns null so the
    /// find/replace path can take it. dir is 1 (in), -1 (out) or 0 (reset).
    /// </summary>
    public static int? ZoomKeyDirection(string? json)
    {
        var o = Json.ParseObject(json);
        // Any message whose "bratania" field is not "zoom" returns null, so it falls through to
        // the find handler. A zoom message without dir gives whatever Json.Int returns.
        return Json.Str(o, "bratania") != "zoom" ? null : Json.Int(o, "dir");
    }

    private int _retriesAfterTrust;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RebuildAgentMenu();
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var env = await WebEnv.GetAsync();
            await WebView.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            ControlServer.LogLine("[agent-ui] WebView2 init failed: " + ex.Message);
            MessageBox.Show("The Microsoft Edge WebView2 runtime is required and could not be started.\r\n\r\n" + ex.Message,
                "Bratania Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var core = WebView.CoreWebView2;

        core.Settings.AreDevToolsEnabled = true;
        // Turning off the browser's accelerator keys also turns off its built-in Ctrl+/- zoom.
        // ZoomKeyHook puts that back through the host.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;  // Ctrl+F goes to the page-app find UI
        core.Settings.UserAgent += " BrataniaAgent/" + Settings.AppVersion;
        Cookies.Host = core;

        // Navigation policy: a user-initiated http(s) link to another host opens in the
        // browser pane instead, and the agent page stays put.
        core.NavigationStarting += (_, ev) =>
        {
            _navId = ev.NavigationId;
            // Only a link the user clicked is judged here. Redirects pass through so that sign-in
            // round trips through another host can finish inside the agent pane.
            if (!ev.IsUserInitiated || ev.IsRedirected) return;  // subresources, OAuth leaves
            if (!Uri.TryCreate(ev.Uri, UriKind.Absolute, out var u)) return;
            if (u.Scheme is not ("http" or "https")) return;
            var agent = Uri.TryCreate(Settings.AgentUrl, UriKind.Absolute, out var a) ? a.Host : "";
            // The comparison is on host only, so a different port or path on the agent's own host
            // stays in the pane. With no valid agent URL the host is "", and every http(s) link
            // goes to the browser pane.
            if (u.Host == agent) return;  // same agent, any port/path — front-end navigation

            ev.Cancel = true;
            OpenInBrowserPane?.Invoke(ev.Uri);
        };

        // window.open and target="_blank".
        core.NewWindowRequested += (_, ev) =>
        {
            // The event is always marked handled, so WebView2 never opens a popup window. An empty
            // URI is simply dropped.
            ev.Handled = true;
            if (!string.IsNullOrEmpty(ev.Uri))
                OpenInBrowserPane?.Invoke(ev.Uri);
        };

        // Certificate trust is decided per agent by AgentTrust; an unreadable certificate
        // gets WebView2's default handling.
        core.ServerCertificateErrorDetected += (_, ev) =>
        {
            var host = Uri.TryCreate(ev.RequestUri, UriKind.Absolute, out var u) ? u.Host : "";
            byte[]? der = null;
            try { der = PemToDer(ev.ServerCertificate?.ToPemEncoding()); } catch { }
            // If the certificate cannot be read or converted (the PEM is missing or the base64 is
            // bad), WebView2 keeps its default handling and no trust prompt is queued.
            if (der == null)
            {
                ev.Action = CoreWebView2ServerCertificateErrorAction.Default;
                return;
            }
            var v = AgentTrust.Shared.Evaluate(host, der, out var presented, out var _);
            // AlwaysAllow is cached by WebView2 for the host. ClearCertificateDecisions drops that
            // cache when the agent changes, so a later agent on the same host is evaluated again.
            ev.Action = v == AgentTrust.Verdict.Trusted
                ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                : CoreWebView2ServerCertificateErrorAction.Cancel;
        };

        // Microphone and camera requests: the microphone is granted to a loopback agent or the
        // configured agent host, everything else is denied. Never saved in the profile.
        core.PermissionRequested += (_, ev) =>
        {
            if (ev.PermissionKind is not (CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera)) return;
            var host = Uri.TryCreate(ev.Uri, UriKind.Absolute, out var u) ? u.Host : "";
            // The camera is always denied. The microphone is allowed only for a loopback host or
            // the configured agent host, compared without case. An unparsable URI gives host "",
            // which matches neither.
            bool grant = ev.PermissionKind == CoreWebView2PermissionKind.Microphone
                && (AgentTrust.IsLoopback(host)
                    || host.Equals(Settings.Current.Host, StringComparison.OrdinalIgnoreCase));
            ev.State = grant ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            ev.SavesInProfile = false;
            ControlServer.LogLine("[agent-ui] " + ev.PermissionKind.ToString().ToLowerInvariant() + " "
                                  + (grant ? "granted to " : "denied for ") + host);
        };

        // Tell the page native downloads are available; they go through BeginDownload.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("window.BrataniaNativeDownloads = true;");
        core.DownloadStarting += (_, ev) => BeginDownload(ev);

        // Follow the agent's hash route to track the open conversation.
        core.HistoryChanged += (_, _) => _ = ReadRouteAsync();

        // Page-keyboard hooks: Ctrl+F/G → find panel, Ctrl+= -/0 → zoom. Each posts a message
        // to the host.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "\n    document.addEventListener('keydown', function(e){\n" +
            "      if (!e.ctrlKey || e.altKey || e.metaKey) return;\n" +
            "      var k = (e.key || '').toLowerCase();\n" +
            "      if (k !== 'f' && k !== 'g') return;\n" +
            "      e.preventDefault(); e.stopPropagation();\n" +
            "      try { window.chrome.webview.postMessage({bratania:'find', key:k, shift:!!e.shiftKey}); } catch (err) {}\n" +
            "    }, true);");

        await core.AddScriptToExecuteOnDocumentCreatedAsync(ZoomKeyHook);

        // Native appearance handoff rides the host-message pipe already used for find/zoom hooks.
        _appearance = new AgentAppearanceBridge(core);
        core.Profile.PreferredColorScheme = AppAppearance.Shared.ColorScheme;

        core.WebMessageReceived += (_, ev) =>
        {
            try
            {
                // The dispatch order matters. The appearance bridge sees every message first, then
                // zoom, and find only gets what is left.
                if (_appearance!.Handle(ev)) return;
                var dir = ZoomKeyDirection(ev.WebMessageAsJson);
                if (dir is { } d)
                {
                    if (d == 0) ZoomReset(); else Zoom(d);
                    return;
                }
                Find.HandleKeyMessage(ev.WebMessageAsJson);
            }
            catch (Exception e) { ControlServer.LogLine("[find] message: " + e.Message); }
        };

        // This handler is added after the policy handler above and only sets the flag.
        // NavigationCompleted clears it, so the zoom resets WebView2 makes during a load are never
        // taken as user choices.
        core.NavigationStarting += (_, _) => _navigating = true;
        WebView.ZoomFactorChanged += (_, _) =>
        {
            // Only user-driven zoom changes are stored: our own assignment, a reset during a load,
            // or a factor outside 0.3–3.0 is ignored, and so is one within 0.001 of the stored
            // value.
            if (_applyingZoom || _navigating) return;  // our own assignment / mid-load reset
            var z = WebView.ZoomFactor;
            if (z < 0.3 || z > 3.0 || Math.Abs(z - Settings.AgentZoom) < 0.001) return;
            Settings.AgentZoom = z;
            RefreshZoomControl();
        };

        ApplyZoom();

        core.NavigationCompleted += (_, ev) =>
        {
            _navigating = false;
            ApplyZoom();
            if (ev.IsSuccess)
            {
                Find.RerunSearch();  // same DOM again after reload/back — clear & recount highlights
                _ = ReadRouteAsync();
                return;
            }
            // The placeholder and offline pages are loaded with NavigateToString. Without this
            // check, a failure there would be reported again and could start a loop of offline
            // pages.
            if (_showingLocalPage) return;   // our own placeholder/offline page — don't re-report it
            // _navId always holds the latest NavigationStarting id. A failure from an older
            // navigation that a newer one replaced is dropped, so a stale error cannot overwrite
            // the page now loading.
            if (ev.NavigationId != _navId) return;  // superseded before it started
            HandleFailure(ev.WebErrorStatus);
        };

        _ready = true;
        if (string.IsNullOrEmpty(Settings.AgentUrl)) ShowPlaceholder();
        else if (LocalAgent.IsLocal(Settings.Current)) ShowLocalAgentState(LocalAgent.Shared.CurrentState);
        else LoadUrl(Settings.AgentUrl);
        // A local agent that became ready while the view was starting had its load dropped above.
        if (LocalAgent.IsLocal(Settings.Current) && LocalAgent.Shared.CurrentState == LocalAgent.State.Running) LocalAgent.Shared.OnReady?.Invoke();
    }

    /// <summary>
    /// Read <c>location.href</c> out of the live document and hand it to <see cref="RouteChanged"/>.
    /// </summary>
    private async Task ReadRouteAsync()
    {
        try
        {
            var href = System.Text.Json.JsonSerializer.Deserialize<string>(
                await WebView.CoreWebView2!.ExecuteScriptAsync("location.href"));
            RouteChanged(href);
        }
        catch (Exception e) { ControlServer.LogLine("[view] route: " + e.Message); }
    }

    /// <summary>
    /// Tell the conversation panes when the agent's route changes. Only the hash router's
    /// <c>#/chat/id</c> counts; a new id is stored and reported through <see cref="OnConversationChange"/>.
    /// </summary>
    private void RouteChanged(string? href)
    {
        // Only a fragment with at least one character after "#" is read. "#/chat/x" and "#chat/x"
        // both give id "x".
        if (!Uri.TryCreate(href, UriKind.Absolute, out var u) || u.Fragment.Length < 2) return;
        var route = Uri.UnescapeDataString(u.Fragment[1..]);
        var path = route.StartsWith('/') ? route[1..] : route;
        if (!path.StartsWith("chat/", StringComparison.Ordinal)) return;
        var id = path["chat/".Length..].Trim();
        // A repeat of the conversation already shown is not reported, because HistoryChanged and
        // NavigationCompleted can both fire for one route.
        if (id.Length == 0 || id == ViewedConversation) return;
        ViewedConversation = id;
        OnConversationChange?.Invoke(id);
    }

    /// <summary>
    /// Handle one agent download: <see cref="FileDrag"/> gets the first say; otherwise the user
    /// picks a destination and the file is staged in a temporary directory until it completes.
    /// </summary>
    private void BeginDownload(CoreWebView2DownloadStartingEventArgs ev)
    {
        // FileDrag sees the download first. When it claims the download, none of the staging below
        // happens.
        if (FileDrag.Handle(ev, Settings.AgentUrl)) return;

        ev.Handled = true;  // no browser download manager UI
        var op = ev.DownloadOperation;
        var suggested = Path.GetFileName(ev.ResultFilePath);

        // Ask on the UI thread, holding the deferral until the destination is decided.
        var deferral = ev.GetDeferral();
        BeginInvoke(new Action(() =>
        {
            using (deferral)
            {
                using var dialog = new SaveFileDialog { FileName = suggested, OverwritePrompt = true, RestoreDirectory = true };
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    ev.Cancel = true;
                    return;
                }
                var chosen = dialog.FileName;

                var staging = Path.Combine(Path.GetTempPath(), "bratania-download-" + Guid.NewGuid().ToString("N"));
                try { Directory.CreateDirectory(staging); }
                catch (Exception e) { ev.Cancel = true; DownloadFailed(e.Message); return; }
                // WebView2 writes into a fresh directory with a fixed name. The user's chosen path
                // is only replaced once the download completes, through File.Move with overwrite.
                ev.ResultFilePath = Path.Combine(staging, "download");

                var staged = new StagedDownload(staging, chosen);
                op.StateChanged += (_, _) => DownloadStateChanged(op, staged);
            }
        }));
    }

    /// <summary>Move a completed download onto the path the agent user chose.</summary>
    private void DownloadStateChanged(CoreWebView2DownloadOperation op, StagedDownload staged)
    {
        // Any state other than InProgress is final. Whatever the outcome, the staging directory is
        // removed in finally, and a download the user cancelled raises no error dialog.
        if (op.State == CoreWebView2DownloadState.InProgress) return;
        try
        {
            if (op.State == CoreWebView2DownloadState.Completed)
            {
                File.Move(op.ResultFilePath, staged.Destination, overwrite: true);
                ControlServer.LogLine("[agent-ui] download saved to " + staged.Destination);
            }
            else if (op.InterruptReason != CoreWebView2DownloadInterruptReason.UserCanceled)
            {
                DownloadFailed(op.InterruptReason.ToString());
            }
        }
        catch (Exception e) { DownloadFailed(e.Message); }
        finally
        {
            try { Directory.Delete(staged.Directory, recursive: true); } catch { }
        }
    }

    private void DownloadFailed(string reason)
    {
        ControlServer.LogLine("[agent-ui] download failed: " + reason);
        MessageBox.Show(FindForm(), reason, "Could not save the download", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>Refill the agent popup.</summary>
    public void RebuildAgentMenu()
    {
        // Changing Items or SelectedIndex raises SelectedIndexChanged. The flag stops that from
        // being reported as a user switch through OnSwitchAgent.
        _suppressPick = true;
        try
        {
            var list = Settings.Agents;
            var labels = list.Count == 0
                ? new[] { "No agent — set one up" }
                : list.Select(a => a.Label).ToArray();
            // Items are rebuilt only when the labels differ. This keeps the open dropdown and its
            // selection from flickering when nothing changed.
            var same = _agentPopup.Items.Count == labels.Length;
            if (same)
                for (var i = 0; i < labels.Length; i++)
                    if ((string)_agentPopup.Items[i] != labels[i]) { same = false; break; }
            if (!same)
            {
                _agentPopup.BeginUpdate();
                _agentPopup.Items.Clear();
                _agentPopup.Items.AddRange(labels);
                _agentPopup.EndUpdate();
            }
            _agentPopup.Enabled = list.Count > 0;
            var active = Settings.ActiveAgent;
            if (active >= 0 && active < _agentPopup.Items.Count)
                _agentPopup.SelectedIndex = active;
            // With an empty list the popup shows one hint item and the tooltip is blank. An active
            // index of list.Count or higher also gives a blank tooltip.
            _tips.SetToolTip(_agentPopup, list.Count > 0 && active < list.Count ? list[active].Url : "");
        }
        finally { _suppressPick = false; }
    }

    /// <summary>
    /// Drop the WebView's cached certificate decisions for the agent about to own this pane.
    /// </summary>
    public void ClearCertificateDecisions()
    {
        if (!_ready) return;
        _retriesAfterTrust = 0;
        try { _ = WebView.CoreWebView2.ClearServerCertificateErrorActionsAsync(); }
        catch (Exception e) { ControlServer.LogLine("[trust] could not clear cached decisions: " + e.Message); }
    }

    /// <summary>
    /// The leaf certificate's DER bytes from a
    /// cert PEM — the same bytes <see cref="AgentTrust.Presented"/> carries — or null.
    /// </summary>
    internal static byte[]? PemToDer(string? pem)
    {
        if (string.IsNullOrEmpty(pem)) return null;
        // Every line that is blank or starts with "-----" is dropped, and the rest is joined as
        // base64. If the PEM holds more than one certificate, their bodies would be concatenated,
        // so the result is only the leaf when one certificate is present.
        var base64 = string.Concat(pem.Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("-----")));
        return base64.Length == 0 ? null : Convert.FromBase64String(base64);
    }

    /// <summary>
    /// ConnectionAborted and OperationCanceled count as certificate errors here. A cancelled
    /// certificate decision reaches NavigationCompleted as one of these, and a pending trust prompt
    /// must still be found for it.
    /// </summary>
    private static bool IsCertificateError(CoreWebView2WebErrorStatus s) =>
        s is CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
        or CoreWebView2WebErrorStatus.CertificateExpired
        or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
        or CoreWebView2WebErrorStatus.CertificateRevoked
        or CoreWebView2WebErrorStatus.CertificateIsInvalid
        or CoreWebView2WebErrorStatus.ConnectionAborted
        or CoreWebView2WebErrorStatus.OperationCanceled;

    private void HandleFailure(CoreWebView2WebErrorStatus status)
    {
        var host = Settings.Current.Host;
        var cert = IsCertificateError(status);

        // A certificate failure with a pending trust decision for this host asks the user.
        if (cert)
        {
            var pending = AgentTrust.Shared.PeekPending(host);
            if (pending != null)
            {
                AskToTrust(pending);
                return;
            }
        }

        // A cancelled navigation that has no pending trust decision is dropped silently, without
        // an offline page.
        if (status == CoreWebView2WebErrorStatus.OperationCanceled)
            return;

        // Pinned host but the certificate still failed: retry the saved agent URL, two tries max.
        if (cert && Settings.PinnedFingerprint(host) != null && _retriesAfterTrust < 2)
        {
            _retriesAfterTrust++;
            // The 0.5 s delay lets the failed navigation settle before the reload.
            Ui.After(0.5, () => LoadUrl(Settings.AgentUrl));
            return;
        }
        ShowOffline(status.ToString());
    }

    /// <summary>
    /// Answer the WebView2 trust prompt
    /// (<see cref="AgentTrust.Presented"/>): blocking Trust / Cancel dialog, then reload or
    /// show that the agent is not connected.
    /// </summary>
    private void AskToTrust(AgentTrust.Presented p)
    {
        var saved = Settings.PinnedFingerprint(p.Host);
        Page("Waiting for your decision",
            "<p>The certificate of " + WebUtil.Escape(p.Host) + " needs your approval.</p>");
        ControlServer.LogLine("[trust] prompt shown for " + p.Host);
        var shownAt = DateTime.UtcNow;
        // This is a blocking dialog. The "waiting" page is set first so the pane shows why it is
        // empty while the dialog is open.
        var trusted = Dialogs.TrustCertificate(FindForm(), p, saved);
        ControlServer.LogLine("[trust] prompt answered " + (trusted ? "trust" : "cancel") + " after "
            + (DateTime.UtcNow - shownAt).TotalSeconds.ToString("F1") + "s");
        if (trusted)
        {
            AgentTrust.Shared.Approve(p);
            OnTrusted?.Invoke();
            _retriesAfterTrust = 0;
            Ui.After(0.5, () => LoadUrl(Settings.AgentUrl));
            return;
        }
        Page("Not connected",
            "<p style=\"color:#a33\">You did not trust the certificate of " + WebUtil.Escape(p.Host) + ".</p>" +
            "<p>Reload (Ctrl+R) to see it again, or pick another agent above.</p>");
    }

    // ----- Update pill ----------------------------------------------------

    private static readonly Color Indigo = Color.FromArgb(88, 86, 214);
    private static readonly Color Red = Color.FromArgb(215, 58, 52);

    public void SetUpdate(AppUpdater.Phase phase)
    {
        switch (phase.Stage)
        {
            case AppUpdater.Stage.Idle or AppUpdater.Stage.Checking or AppUpdater.Stage.UpToDate:
                _updateBtn.Visible = false;
                break;
            case AppUpdater.Stage.Failed:
                _updateBtn.Visible = true;
                _updateBtn.Text = "Update failed — retry";
                _updateBtn.BackColor = Red;
                break;
            default:
                _updateBtn.Visible = true;
                _updateBtn.Text = "⬆ " + AppUpdater.Describe(phase);
                _updateBtn.BackColor = Indigo;
                break;
        }
        // The pill stays visible but cannot be clicked while an update is downloading, installing
        // or relaunching. In every other visible stage it can be clicked.
        _updateBtn.Enabled = phase.Stage is not (AppUpdater.Stage.Downloading or AppUpdater.Stage.Installing or AppUpdater.Stage.Restarting);
    }

    /// <summary>
    /// Set the green/gray dot beside the agent selector.
    /// </summary>
    public void SetBridge(bool up)
    {
        _dot.ForeColor = up ? Color.SeaGreen : SystemColors.GrayText;
        _tips.SetToolTip(_dot, up ? "Browser bridged to this agent" : "Browser bridge not connected");
    }

    public void LoadUrl(string url)
    {
        // Before initialisation, or for a URL that is not absolute, the call does nothing.
        if (!_ready || !Uri.TryCreate(url, UriKind.Absolute, out _)) return;
        _showingLocalPage = false;
        _ = NavigateAsync(url);
    }

    /// <summary>
    /// Let the appearance bridge prepare for the URL, then navigate.
    /// </summary>
    private async Task NavigateAsync(string url)
    {
        if (_appearance != null)
            await _appearance.PrepareAsync(url);
        try { WebView.CoreWebView2!.Navigate(url); }
        catch (Exception e) { ControlServer.LogLine("[agent-ui] navigate " + url + " failed: " + e.Message); }
    }

    public void Reload() { if (_ready) WebView.CoreWebView2!.Reload(); }

    private void Page(string title, string body)
    {
        if (!_ready) return;
        _showingLocalPage = true;
        WebView.CoreWebView2!.NavigateToString(
            "<html><body style=\"font-family:'Segoe UI',system-ui,sans-serif;padding:40px;color:#334\">" +
            "<h2>" + title + "</h2>" + body + "</body></html>");
    }

    public void ShowPlaceholder() => Page("No agent yet",
        "<p>Set one up from the <b>Agents ▸ Local Agent</b> menu, or add a remote one with <b>+</b>.</p>");

    public void ShowLocalAgentState(LocalAgent.State s)
    {
        switch (s.Kind)
        {
            // Running draws nothing here, because the caller navigates to the agent.
            case LocalAgent.Kind.Running: break;   // the load path owns the Running → navigate transition
            case LocalAgent.Kind.Starting: Page("Starting the local agent…", "<p>This takes a few seconds.</p>"); break;
            case LocalAgent.Kind.Stopped: Page("Local agent is stopped", "<p>Start it from <b>Agents ▸ Local Agent ▸ Start</b>.</p>"); break;
            case LocalAgent.Kind.NotInstalled: Page("Local agent is not installed", "<p>Set it up from <b>Agents ▸ Local Agent ▸ Set Up…</b></p>"); break;
            case LocalAgent.Kind.Failed:
                Page("Local agent failed", "<p style=\"color:#a33\">" + WebUtil.Escape(s.Message) + "</p>" +
                    "<p>See <b>Agents ▸ Local Agent ▸ Open Agent Log</b>.</p>");
                break;
        }
    }

    /// <summary>
    /// Show that the current agent URL could not be reached, with the error status.
    /// </summary>
    private void ShowOffline(string error)
    {
        if (!_ready) return;
        _showingLocalPage = true;
        WebView.CoreWebView2!.NavigateToString(
            "<html><body style=\"font-family:'Segoe UI',system-ui,sans-serif;padding:40px;color:#334\">" +
            "<h2>Agent not reachable</h2>" +
            "<p>" + WebUtil.Escape(Settings.AgentUrl) + "</p>" +
            "<p style=\"color:#a33\">" + WebUtil.Escape(error) + "</p>" +
            "<p>Pick another agent above, or add one with +.</p></body></html>");
    }

    /// <summary>One agent download captured in its staging directory, pending its move to the chosen path.</summary>
    /// <param name="Directory">The per-download staging directory WebView2 wrote the file into.</param>
    /// <param name="Destination">Where the agent user asked to save it.</param>
    private readonly record struct StagedDownload(string Directory, string Destination);
}
