using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

namespace EvviRio;

/// <summary>
/// The agent manager - a grid of the remembered agents you can connect to, rename, test, add and
/// remove, with a status line and an Edit Address action for each. Cells show plain text only:
/// the window owns every click and keystroke.
/// </summary>
public sealed class AgentsWindow : Form
{
    /// <summary>Load the agent at this row in the main window, which applies it.</summary>
    public Action<int>? OnConnect;

    /// <summary>Add a new agent (Add Agent dialog), owned by this window.</summary>
    public Action<IWin32Window>? OnAdd;

    /// <summary>Change the address of the agent at this row, in a dialog owned by this window.</summary>
    public Action<int, IWin32Window>? OnEditAddress;

    /// <summary>Remove the agent at this row, asking first, owned by this window.</summary>
    public Action<int, IWin32Window>? OnRemove;

    /// <summary>A row was renamed - the caller refreshes its connection lists and badge.</summary>
    public Action? OnRenamed;

    private readonly AgentGrid _grid = new();
    private readonly Dictionary<string, Button> _buttons = new();
    private readonly HashSet<string> _testing = new();
    private List<AgentEntry> _agents = new();
    private bool _committing, _filling;
    private Font? _bold;
    private readonly ToolTip _tips = new();

    // Last useful result of testing each agent, by URL, kept for the session: a row keeps its
    // status field instead of falling back to "Not tested" every time the window opens, the
    // grid is refilled, or the user clicks away to read something else.
    private static readonly Dictionary<string, Probe> Probes = new();
    private static readonly Color Green = Color.FromArgb(30, 126, 52);
    private static readonly Color Red = Color.FromArgb(196, 43, 28);
    private static readonly Color Orange = Color.FromArgb(179, 107, 0);
    internal static Probe Done(string t, Color c) => new(t, c, DateTime.Now);

    /// <summary>The outcome of one test, and when it ran.</summary>
    public sealed record Probe(string Text, Color Color, DateTime At);

    public AgentsWindow()
    {
        Text = "Agents";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Font;
        MinimizeBox = false;
        // Wide enough for all the buttons on one line and the grid's three columns.
        // The minimum keeps the two panels and enough rows on screen at 150%+ scaling.
        Size = new Size(LogicalToDeviceUnits(820), LogicalToDeviceUnits(380));
        MinimumSize = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(240));
        Build();
        Settings.AgentsChanged += OnAgentsChanged;
        FormClosing += (_, e) =>
        {
            // Commit any open name edit first, so a rename typed before closing is kept.
            _grid.EndEdit();
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only a close the user starts is turned into a hide. An owner or application
                // shutdown still closes and disposes the window, which is what unhooks the
                // Settings handler.
                e.Cancel = true;   // hide, so its position and the agents are still here when re-shown
                Hide();
            }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Settings.AgentsChanged -= OnAgentsChanged;
        base.Dispose(disposing);
    }

    /// <summary>The list changed elsewhere (a connect in the main window) - refill, on the UI thread.</summary>
    private void OnAgentsChanged()
    {
        // _committing is set while a rename writes to Settings. Refilling then would rebuild the
        // rows under the open editor. A hidden window skips the refill, because Present reloads
        // the list before it shows again.
        if (_committing || IsDisposed || !Visible)
            return;
        // Settings can raise the event from another thread, and the grid may only be touched on
        // the UI thread, so the refill is posted.
        BeginInvoke(Reload);
    }

    /// <summary>Show the manager with the list freshly read, and check everything in the background.</summary>
    public void Present(IWin32Window owner)
    {
        Reload();
        if (!Visible)
            Show(owner);
        Activate();
        TestAll();
    }

    private void Build()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // Editing opens only on F2 or through BeginRename, so a single click or a keystroke never
        // starts a rename by accident.
        _grid.EditMode = DataGridViewEditMode.EditOnF2;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.ShowCellToolTips = true;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 247, 249);

        // The name is the only cell you edit (double-click its name to rename). Fill mode, so
        // the three columns always fit and never scroll sideways; FillWeight is each one's share
        // of the grid's 100 units - name 30, address 32 (the longest value), status 38.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name", FillWeight = 30, MaxInputLength = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "address", HeaderText = "Address", FillWeight = 32, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "Status", FillWeight = 38, ReadOnly = true });
        foreach (DataGridViewColumn c in _grid.Columns)
            c.SortMode = DataGridViewColumnSortMode.NotSortable;

        _grid.SelectionChanged += (_, _) => UpdateButtons();
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.ColumnIndex == 0)
                CommitRename(e.RowIndex);
        };
        _grid.CellValueChanged += (_, e) =>   // a value written in programmatically, outside the editor
        {
            // Three cases are left out here. Refills are guarded by _filling, the header row has
            // index -1, and an edit still open is committed by CellEndEdit, so it is not committed
            // twice.
            if (!_filling && e.ColumnIndex == 0 && e.RowIndex >= 0 && !_grid.IsCurrentCellInEditMode)
                CommitRename(e.RowIndex);
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.RowIndex >= _agents.Count)
                return;
            if (e.ColumnIndex == 0)
                BeginRename(e.RowIndex);
            else
                Connect(e.RowIndex);
        };

        Button Btn(string key, string text, Action act, string tip)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(LogicalToDeviceUnits(76), LogicalToDeviceUnits(26)), Margin = new Padding(0, 0, 6, 0) };
            b.UseMnemonic = false;   // an "&" in a label is shown as is, not an accelerator
            b.Click += (_, _) => act();
            _tips.SetToolTip(b, tip);
            _buttons[key] = b;
            return b;
        }

        var info = new Label
        {
            Text = "Double-click a name to rename it, or a row to connect. Names show in the list at the top instead of the address.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 6, 0, 6),
        };

        // Every action button autosizes, so its label plus padding is all the room it claims.
        // Left: the actions on the selected agent. Right, anchored: Add Agent and Connect, the
        // primary pair.
        var left = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        left.Controls.AddRange(new Control[]
        {
            Btn("testAll", "Test All", TestAll, "Test every agent"),
            Btn("test", "Test", () => { if (Selected is { } i) Test(_agents[i]); }, "Test the selected agent"),
            Btn("rename", "Rename", () => { if (Selected is { } i) BeginRename(i); }, "Give the selected agent a name"),
            Btn("edit", "Edit Address…", () => { _grid.EndEdit(); if (Selected is { } i) OnEditAddress?.Invoke(i, this); }, "Change the selected agent's address"),
            Btn("remove", "Remove", () => { _grid.EndEdit(); if (Selected is { } i) OnRemove?.Invoke(i, this); }, "Remove the selected agent from the list"),
        });
        var right = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Anchor = AnchorStyles.Right };
        right.Controls.AddRange(new Control[]
        {
            Btn("add", "Add Agent…", () => { _grid.EndEdit(); OnAdd?.Invoke(this); }, "Add an agent by its address"),
            Btn("connect", "Connect", () => { if (Selected is { } i) Connect(i); }, "Show the selected agent in the main window"),
        });

        // Two explicit columns: the left one takes the spare width, the right one its buttons'.
        // AutoSize rows are exact, and the parent grows to hold them all at any DPI.
        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle());
        buttons.Controls.Add(left, 0, 0);
        buttons.Controls.Add(right, 1, 0);

        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle());
        outer.RowStyles.Add(new RowStyle());
        outer.Controls.Add(_grid, 0, 0);
        outer.Controls.Add(info, 0, 1);
        outer.Controls.Add(buttons, 0, 2);
        Controls.Add(outer);
    }

    /// <summary>Refill the grid from Settings (fresh data), keeping the selection by URL.</summary>
    public void Reload()
    {
        _grid.EndEdit();
        // Keep the selection by URL, not by index, because a refill from Settings can add, remove
        // or reorder rows.
        var keep = Selected is { } s ? _agents[s].Url : null;
        _agents = Settings.Agents;

        // Rows.Add and Fill set cell values, which raise CellValueChanged. _filling stops those
        // writes from reaching CommitRename as if the user had renamed a row.
        _filling = true;
        try
        {
            _grid.Rows.Clear();
            for (var i = 0; i < _agents.Count; i++)
            {
                _grid.Rows.Add();
                Fill(i);
            }
        }
        finally
        {
            _filling = false;
        }

        var select = keep is null ? -1 : _agents.FindIndex(a => a.Url == keep);
        if (select < 0 && _agents.Count > 0)
            select = Settings.ActiveAgent;

        _grid.ClearSelection();
        if (select >= 0 && select < _grid.Rows.Count)
        {
            _grid.Rows[select].Selected = true;
            _grid.CurrentCell = _grid.Rows[select].Cells[0];
        }
        UpdateButtons();
    }

    /// <summary>Name, address and status text of one grid row, plus its styling.</summary>
    private void Fill(int i)
    {
        var a = _agents[i];
        var row = _grid.Rows[i];
        var isActive = i == Settings.ActiveAgent;

        var name = row.Cells[0];
        name.Value = a.Label;
        // One bold font is created lazily from the grid's font and shared by every active-row
        // cell. A null font means the cell inherits the grid's font.
        name.Style.Font = isActive ? _bold ??= new Font(_grid.Font, FontStyle.Bold) : null;
        name.ToolTipText = isActive ? "Connected now — double-click to rename" : "Double-click to rename";

        var addr = row.Cells[1];
        // Show host and port only. The default port is left out, and a URL that cannot be parsed
        // is shown as it is. The full URL stays in the tooltip.
        addr.Value = LocalAgent.IsLocal(a) ? "This PC · " + HostPort(a) : HostPort(a);
        addr.Style.ForeColor = SystemColors.GrayText;
        addr.ToolTipText = a.Url;

        FillStatus(i);
    }

    /// <summary>The status cell. Keeps its last result until a new one lands - "Not tested" only
    /// ever means the app booted and this agent hasn't been checked yet.</summary>
    private void FillStatus(int i)
    {
        var a = _agents[i];
        var status = _grid.Rows[i].Cells[2];
        if (_testing.Contains(a.Url))
        {
            status.Value = "Testing…";
            status.Style.ForeColor = SystemColors.GrayText;
            status.ToolTipText = "";
        }
        else if (Probes.TryGetValue(a.Url, out var p))
        {
            status.Value = "● " + p.Text;
            status.Style.ForeColor = p.Color;
            status.ToolTipText = "Checked " + p.At.ToString("T");
        }
        else
        {
            status.Value = "Not tested";
            status.Style.ForeColor = SystemColors.GrayText;
            status.ToolTipText = "";
        }
    }

    private static string HostPort(AgentEntry a) =>
        Uri.TryCreate(a.Url, UriKind.Absolute, out var u)
            ? u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port
            : a.Url;

    /// <summary>Row currently selected (the first selected row, else the current cell's).</summary>
    private int? Selected
    {
        get
        {
            var i = _grid.CurrentCell?.RowIndex ?? -1;
            // A selected row wins over the current cell. With FullRowSelect and MultiSelect off
            // there is at most one, but the current cell can sit on a row that is not selected.
            if (_grid.SelectedRows.Count > 0)
                i = _grid.SelectedRows[0].Index;
            // Return null for -1 or any index past _agents, so the buttons and callbacks never
            // index outside the list.
            return i >= 0 && i < _agents.Count ? i : null;
        }
    }

    private void UpdateButtons()
    {
        var s = Selected;
        foreach (var k in new[] { "test", "rename", "connect" })
            _buttons[k].Enabled = s is not null;
        _buttons["edit"].Enabled = s is { } e && !LocalAgent.IsLocal(_agents[e]);   // a local agent keeps its fixed address
        // Remove is disabled when only one agent is left, so this window never empties the list.
        _buttons["remove"].Enabled = s is not null && _agents.Count > 1;   // the list is never emptied
        _buttons["testAll"].Enabled = _agents.Count > 0;
    }

    /// <summary>Open the inline editor on one row's name (double-click / Rename button).</summary>
    private void BeginRename(int row)
    {
        _grid.CurrentCell = _grid.Rows[row].Cells[0];
        _grid.BeginEdit(selectAll: true);
    }

    /// <summary>Write the edited name back into Settings (blank restores the default) and tell callers.</summary>
    private void CommitRename(int row)
    {
        if (row < 0 || row >= _agents.Count)
            return;
        // Treat a missing value as blank. Settings.Rename receives the blank and, per the summary,
        // restores the default name.
        var want = ((_grid.Rows[row].Cells[0].Value as string) ?? "").Trim();
        if (want == _agents[row].Label)
            return;

        _committing = true;   // don't refill under the editor - the cell already shows the right text
        try { Settings.Rename(row, want); }
        finally { _committing = false; }

        // Read the list back, because Settings may store a different name than was typed (the
        // default for blank). The cell is rewritten to match under _filling, so this write does
        // not commit again.
        _agents = Settings.Agents;
        _filling = true;   // normalise the cell (restore the default when blanked)
        try { _grid.Rows[row].Cells[0].Value = _agents[row].Label; }
        finally { _filling = false; }
        OnRenamed?.Invoke();
    }

    /// <summary>Load the row's agent in the main window, then read back what it did (a new
    /// certificate turns into "pending" right away).</summary>
    private void Connect(int row)
    {
        _grid.EndEdit();
        OnConnect?.Invoke(row);
        // Reload afterwards, so the bold active row and any certificate state the connect produced
        // show at once.
        Reload();
    }

    // --- tests ------------------------------------------------------------

    /// <summary>Test every agent once.</summary>
    private void TestAll()
    {
        // Iterate a snapshot, because a reload during the loop may replace _agents.
        foreach (var a in _agents.ToList())
            Test(a);
    }

    /// <summary>One check in the background: hit <c>/health</c> with a short timeout, classify
    /// any failure, and keep the last result on the row until the next one.</summary>
    private void Test(AgentEntry a)
    {
        // A URL already in the set is already being probed, so a second click on Test or Test All
        // never starts a second probe or a second result for the same row.
        if (!_testing.Add(a.Url))
            return;   // already in flight for this address
        RefreshStatus(a.Url);
        // The probe runs on the pool, but the continuation is scheduled on the UI context captured
        // here, so it can touch Probes, _testing and the grid without locking. Test must therefore
        // be called on the UI thread.
        Task.Run(() => ProbeAsync(a)).ContinueWith(t =>
        {
            // A probe that crashed still ends with a result on its row.
            Probes[a.Url] = t.IsCompletedSuccessfully ? t.Result : new Probe(t.Exception?.GetBaseException().Message ?? "failed", Red, DateTime.Now);
            _testing.Remove(a.Url);
            RefreshStatus(a.Url);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Paint one row's status cell if its URL still has that row.</summary>
    private void RefreshStatus(string url)
    {
        if (IsDisposed) // the window closed while a probe was in flight - no row left to paint
            return;
        // Look the row up by URL again, because the list may have been reloaded, reordered or
        // shortened while the probe ran. The row index captured when the test started may now
        // point at another agent or at nothing.
        var i = _agents.FindIndex(x => x.Url == url);
        if (i >= 0 && i < _grid.Rows.Count)
            FillStatus(i);
    }

    /// <summary>Check one agent and word the outcome for its status cell.</summary>
    /// <param name="a">The agent entry to check.</param>
    public static async Task<Probe> ProbeAsync(AgentEntry a)
    {
        if (string.IsNullOrEmpty(a.Url))
            return Done("No address", SystemColors.GrayText);
        if (LocalAgent.IsLocal(a) && LocalAgent.Shared.CurrentState != LocalAgent.State.Running)
            return Done("Local agent " + LocalAgent.Describe(LocalAgent.Shared.CurrentState), Orange);
        if (!Uri.TryCreate(a.ApiBase + "/health", UriKind.Absolute, out var target))
            return Done("Bad address", Red);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var http = AgentTrust.NewClient(TimeSpan.FromSeconds(8));
            using var resp = await http.GetAsync(target);
            // Stop the clock once the headers arrive, so the time shown is the round trip alone
            // and a slow or large body does not inflate it.
            var ms = clock.ElapsedMilliseconds;   // then, not after the body read - else it keeps growing
            var body = await resp.Content.ReadAsStringAsync();
            // Anything but 200 with a JSON object body counts as reachable but not healthy. It is
            // not parsed any further.
            if (resp.StatusCode != HttpStatusCode.OK || !IsJsonObject(body))
                return Done("Reachable, but /health answered HTTP " + (int)resp.StatusCode, Orange);
            var h = Json.ParseObject(body);
            var ver = Json.Str(h, "version") ?? "?";
            // -1 is the value used when the field is missing. A negative uptime leaves the uptime
            // part out entirely.
            var up = Json.Int(h, "uptime_seconds", -1);
            var upTxt = up >= 0 ? " · up " + Uptime(up) : "";
            return Done("Online · v" + ver + " · " + ms + " ms" + upTxt, Green);
        }
        catch (TaskCanceledException)
        {
            return Done("Offline — no answer in 8 s", Red);   // the client timeout, the same as over the wire
        }
        catch (HttpRequestException e)
        {
            // A TLS failure with a pending certificate for this host is a trust question, not an
            // outage. The certificate counts as changed only when a pinned fingerprint exists and
            // differs; with no pin it is just not approved yet.
            if (e.HttpRequestError == HttpRequestError.SecureConnectionError &&
                AgentTrust.Shared.PeekPending(a.Host) is { } pending)
            {
                var pinned = Settings.PinnedFingerprint(a.Host);
                return pinned is not null && pinned != pending.Fingerprint
                    ? Done("Certificate CHANGED — not the one you approved", Red)
                    : Done("Certificate not approved yet — Connect to review it", Orange);
            }
            if (e.HttpRequestError == HttpRequestError.NameResolutionError)
                return Done("Offline — host not found", Red);
            // Map the common socket failures to short wording. Any other code falls through to the
            // inner message below.
            if (e.InnerException is SocketException s)
                switch (s.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused: return Done("Offline — connection refused", Red);
                    case SocketError.TimedOut:          return Done("Offline — no answer in 8 s", Red);
                    case SocketError.HostNotFound:      return Done("Offline — host not found", Red);
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:   return Done("Offline — network unreachable", Red);
                }
            return Done("Offline — " + (e.InnerException?.Message ?? e.Message), Red);
        }
        catch (Exception e)
        {
            return Done(e.Message, Red);
        }
    }

    private static bool IsJsonObject(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Compact uptime - minutes under an hour, else hours (d at a day).</summary>
    public static string Uptime(int s)
    {
        // Whole units, truncated, with a floor of 1 min. For example 30 s shows "1 min", 3599
        // shows "59 min", 7300 shows "2 h" and 90000 shows "1 d".
        if (s < 3600)
            return Math.Max(1, s / 60) + " min";
        if (s < 86400)
            return s / 3600 + " h";
        return s / 86400 + " d";
    }

    // --- grid -------------------------------------------------------------

    /// <summary>The agent grid. Enter without modifiers commits an open edit and stays on the
    /// row, instead of moving the selection to the next one.</summary>
    private sealed class AgentGrid : DataGridView
    {
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter with no modifiers is swallowed in both key paths, so it only commits the edit.
            // Shift+Enter and other combinations keep the default behaviour.
            if ((keyData & Keys.KeyCode) == Keys.Enter && (keyData & Keys.Modifiers) == Keys.None)
            {
                if (IsCurrentCellInEditMode)
                    EndEdit();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
                return true;
            return base.ProcessDataGridViewKey(e);
        }
    }
}
