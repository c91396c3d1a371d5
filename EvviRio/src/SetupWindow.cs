/*
 * Builds a fixed dialog that offers three ways to set up an agent and passes the chosen input to
 * the caller through three callback fields. The mode buttons decide which of three panels is
 * visible and what the primary button says. Clicking the primary button runs Go, which checks the
 * active panel's fields and then invokes OnInstallCloud, OnInstallLocal or OnConnectRemote. The
 * caller reports back through Progress and Fail, and Fail re-enables the form for another try.
 * _canCancel and _installing together decide whether closing the window ends the application.
 */
using static EvviRio.LocalAgent;

namespace EvviRio;

/// <summary>
/// First-run and on-demand screen: install an Bratania agent and where it
/// runs. "Bratania Cloud" is the intended path — the agent runs here and
/// connects to the workspace, which supplies the model, and the usage
/// shows up in the dashboard. "Own AI key" runs the agent with a key on
/// this machine. "Existing agent" adds one that already runs on the
/// network.
///
/// <para>Programmatic WinForms laid out with TableLayoutPanels — the
/// panels anchor the content at its natural size, so the window hugs it
/// instead of stretching.</para>
/// </summary>
public sealed class SetupWindow : Form
{
    /// <summary>
    /// Raised by the primary button in "Own AI key" mode only after the engine passes the checks in
    /// Go; the primary button then stays disabled until Fail re-enables it.
    /// </summary>
    public Action<Engine>? OnInstallLocal;
    /// <summary>
    /// Receives the trimmed agent URL as the user typed it, after Go has parsed it to an absolute
    /// URI with a host.
    /// </summary>
    public Action<string>? OnConnectRemote;
    /// <summary>
    /// Receives the trimmed cloud agent name; Go does not check it, so it may be empty.
    /// </summary>
    public Action<string>? OnInstallCloud;

    /// <summary>
    /// False on first launch: the secondary button reads "Quit", and an unanswered close exits the
    /// application.
    /// </summary>
    private readonly bool _canCancel;
    private TableLayoutPanel _grid = null!;
    private Label _baseUrlLabel = null!;
    /// <summary>
    /// Set by Go just before a callback is invoked and cleared by Fail; OnFormClosing reads it to
    /// tell a close that follows an answer from one that abandons the dialog.
    /// </summary>
    private bool _installing;

    private readonly RadioButton _modeCloud = new();
    private readonly RadioButton _modeLocal = new();
    private readonly RadioButton _modeRemote = new();
    private readonly Panel _cloudPanel = new();
    /// <summary>
    /// The cloud and local modes each have their own name field, so switching modes keeps both
    /// entries.
    /// </summary>
    private readonly TextBox _cloudNameField = new() { Text = "Bratania" };
    private readonly TextBox _nameField = new() { Text = "Bratania" };
    private readonly ComboBox _providerPopup = new();
    private readonly TextBox _baseUrlField = new();
    private readonly TextBox _keyField = new() { UseSystemPasswordChar = true };
    private readonly TextBox _modelField = new();
    private readonly TextBox _remoteUrlField = new() { Text = "http://" };
    private readonly Label _status = new();
    private readonly Button _primary = new();
    private readonly Panel _localPanel = new();
    private readonly Panel _remotePanel = new();

    /// <summary>Engines the local agent supports (keys mirror the agent's
    /// config.json). The last entry is an OpenAI-compatible server, so it
    /// additionally asks for the server URL.</summary>
    private static readonly (string Key, string Label, string ModelHint, bool NeedsBaseUrl)[] Providers =
    {
        ("quarirex",
            "Quarirex — Bratania's model service (one key, every model in its catalog)",
            "optional — default-security when empty", false),
        ("anthropic", "Anthropic API (Claude)",
            "optional — the agent's default Claude model", false),
        ("openai", "OpenAI API", "required — e.g. gpt-5", false),
        ("openai_compat",
            "OpenAI-compatible server (Quarirex, Ollama, LM Studio, vLLM…)",
            "required — the model id that server expects", true),
    };

    /// <summary>
    /// canCancel is stored before Build runs, because Build reads it to label the secondary button.
    /// </summary>
    public SetupWindow(bool canCancel)
    {
        _canCancel = canCancel;
        Text = "Welcome to Bratania Agent";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Build();
    }

    /// <summary>Width for the longest explanation text, scaled for DPI.</summary>
    private int TextWidth => Math.Max(LogicalToDeviceUnits(460), Font.Height * 34);

    /// <summary>Width for the text fields, scaled for DPI.</summary>
    private int FieldWidth => Math.Max(LogicalToDeviceUnits(300), Font.Height * 26);

    /// <summary>
    /// Right-anchored, right-aligned captions line up against the field column of each two-column
    /// table; the top margin of 6 brings the text level with the fields.
    /// </summary>
    private static Label Label(string s) => new()
    {
        Text = s,
        AutoSize = true,
        TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        Anchor = AnchorStyles.Right,
        Margin = new Padding(3, 6, 3, 3),
    };

    /// <summary>
    /// Creates every control and nests them in a single-column root table. Each mode panel holds
    /// its own table of fields plus a grey note, and the order of the calls here matters, as noted
    /// on the steps below.
    /// </summary>
    private void Build()
    {
        var title = new Label
        {
            Text = "Bratania Agent",
            Font = new System.Drawing.Font(Font.FontFamily, 16, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2),
        };
        var subtitle = new Label
        {
            Text = "Your agent runs where you choose: on this PC with the AI engine you pick below, or on a server you already have. More agents can be added later from the Agents menu.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 0, 0, 8),
        };

        var modes = new[] { _modeCloud, _modeLocal, _modeRemote };
        modes[0].Text = "Bratania Cloud";
        modes[1].Text = "Own AI key";
        modes[2].Text = "Existing agent";
        foreach (var mode in modes)
        {
            mode.Appearance = Appearance.Button;
            mode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            mode.AutoSize = true;
            mode.MinimumSize = new System.Drawing.Size(LogicalToDeviceUnits(140), LogicalToDeviceUnits(26));
            mode.Margin = new Padding(0, 0, 2, 0);
            // Unchecking a button also raises CheckedChanged, so the Checked test makes
            // ModeChanged run once per switch, for the newly checked button only.
            mode.CheckedChanged += (_, _) => { if (mode.Checked) ModeChanged(); };
        }
        _modeCloud.Checked = true;
        var modePicker = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 6),
        };
        foreach (var mode in modes) modePicker.Controls.Add(mode);
        _cloudNameField.PlaceholderText = "Bratania";
        _cloudNameField.Width = FieldWidth;
        var cloudFields = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Margin = new Padding(0),
        };
        cloudFields.Controls.Add(Label("Agent name"), 0, 0);
        cloudFields.Controls.Add(_cloudNameField, 1, 0);
        var cloudNote = new Label
        {
            Text = "The agent runs on this PC and connects to your Bratania cloud account: every model your workspace offers is available here, each call is billed to the workspace, and the agent appears in your dashboard. You approve the connection in the browser once — no API keys to paste.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        _cloudPanel.AutoSize = true;
        _cloudPanel.Margin = new Padding(0);
        var cloudContent = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Margin = new Padding(0),
        };
        cloudContent.Controls.Add(cloudFields, 0, 0);
        cloudContent.Controls.Add(cloudNote, 0, 1);
        _cloudPanel.Controls.Add(cloudContent);

        // DropDownList stops free typing, so SelectedIndex always indexes Providers, whose labels
        // are added in the same order.
        _providerPopup.DropDownStyle = ComboBoxStyle.DropDownList;
        _providerPopup.Width = FieldWidth;
        foreach (var provider in Providers) _providerPopup.Items.Add(provider.Label);
        _providerPopup.SelectedIndex = 0;
        _providerPopup.SelectedIndexChanged += (_, _) => ProviderChanged();
        _baseUrlField.PlaceholderText = "https://app.model-router.example/v1";
        _keyField.PlaceholderText = "API key — kept only in the local agent's config.json";
        foreach (var field in new[] { _nameField, _baseUrlField, _keyField, _modelField })
            field.Width = FieldWidth;
        _baseUrlLabel = Label("Server URL");
        // Every row and column is AutoSize, so when ProviderChanged hides both Server URL
        // controls, row 2 shrinks instead of leaving a gap.
        _grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 5,
            AutoSize = true,
            Margin = new Padding(0),
        };
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var row = 0; row < 5; row++) _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _grid.Controls.Add(Label("Agent name"), 0, 0);
        _grid.Controls.Add(_nameField, 1, 0);
        _grid.Controls.Add(Label("AI engine"), 0, 1);
        _grid.Controls.Add(_providerPopup, 1, 1);
        _grid.Controls.Add(_baseUrlLabel, 0, 2);
        _grid.Controls.Add(_baseUrlField, 1, 2);
        _grid.Controls.Add(Label("API key"), 0, 3);
        _grid.Controls.Add(_keyField, 1, 3);
        _grid.Controls.Add(Label("Model"), 0, 4);
        _grid.Controls.Add(_modelField, 1, 4);
        var localNote = new Label
        {
            Text = @"Installs into %LOCALAPPDATA%\Vigox Agent and works in %USERPROFILE%\Vigox Agent. The agent listens on this PC only; the key never leaves it except to reach the engine you chose. Everything can be changed later in the agent's Settings page.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        _localPanel.AutoSize = true;
        _localPanel.Margin = new Padding(0);
        var localContent = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Margin = new Padding(0),
        };
        localContent.Controls.Add(_grid, 0, 0);
        localContent.Controls.Add(localNote, 0, 1);
        _localPanel.Controls.Add(localContent);

        _remoteUrlField.PlaceholderText = "http://server:18669/ui/";
        _remoteUrlField.Width = FieldWidth;
        var remoteFields = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Margin = new Padding(0),
        };
        remoteFields.Controls.Add(Label("Agent URL"), 0, 0);
        remoteFields.Controls.Add(_remoteUrlField, 1, 0);
        var remoteNote = new Label
        {
            Text = @"The address of an agent's web UI. You sign in there with that agent's username and password; the app remembers it.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(TextWidth, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        _remotePanel.AutoSize = true;
        _remotePanel.Margin = new Padding(0);
        var remoteContent = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Margin = new Padding(0),
        };
        remoteContent.Controls.Add(remoteFields, 0, 0);
        remoteContent.Controls.Add(remoteNote, 0, 1);
        _remotePanel.Controls.Add(remoteContent);
        _remotePanel.Visible = false;
        _localPanel.Visible = false;

        _primary.Text = "Connect to Bratania Cloud";
        _primary.UseMnemonic = false; // keep the "&" in "Install & Start"
        _primary.AutoSize = true;
        _primary.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _primary.MinimumSize = new System.Drawing.Size(LogicalToDeviceUnits(120), LogicalToDeviceUnits(28));
        _primary.Padding = new Padding(10, 0, 10, 0);
        _primary.Click += (_, _) => Go();
        var cancel = new Button
        {
            Text = _canCancel ? "Later" : "Quit",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new System.Drawing.Size(LogicalToDeviceUnits(88), LogicalToDeviceUnits(28)),
            Margin = new Padding(0, 0, 8, 0),
        };
        cancel.Click += (_, _) => CancelTap();
        _status.ForeColor = SystemColors.GrayText;
        _status.AutoSize = true;
        _status.MaximumSize = new System.Drawing.Size(TextWidth, 0);
        _status.Margin = new Padding(0, 0, 0, 8);
        var bottom = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 8, 0, 0),
        };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(_primary);
        var root = new TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(24, 22, 24, 16),
        };
        // Each row is added with an AutoSize style, so hidden mode panels take no height and the
        // window resizes to the visible panel.
        foreach (Control row in new Control[] { title, subtitle, modePicker, _cloudPanel, _localPanel, _remotePanel, _status, bottom })
        {
            root.Controls.Add(row);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        Controls.Add(root);
        // Enter in any field runs the same path as a click, which is Go.
        AcceptButton = _primary;
        // Syncs the Server URL row and the model hint with the preselected first provider.
        ProviderChanged();
    }

    /// <summary>
    /// Clearing the status here keeps an error raised in one mode from showing in another.
    /// </summary>
    private void ModeChanged()
    {
        _cloudPanel.Visible = _modeCloud.Checked;
        _localPanel.Visible = _modeLocal.Checked;
        _remotePanel.Visible = _modeRemote.Checked;
        _primary.Text = _modeCloud.Checked ? "Connect to Bratania Cloud"
            : _modeLocal.Checked ? "Install & Start" : "Connect";
        _status.Text = "";
    }

    private void ProviderChanged()
    {
        // Math.Max turns a SelectedIndex of -1 (no selection) into 0, so indexing Providers cannot
        // fail.
        var provider = Providers[Math.Max(0, _providerPopup.SelectedIndex)];
        _baseUrlLabel.Visible = provider.NeedsBaseUrl;
        _baseUrlField.Visible = provider.NeedsBaseUrl;
        _modelField.PlaceholderText = provider.ModelHint;
    }

    /// <summary>
    /// Checks run in order and the first failure calls Fail and returns. Only a passing branch sets
    /// _installing and invokes its callback.
    /// </summary>
    private void Go()
    {
        if (_modeCloud.Checked)
        {
            // The cloud agent connects to your Bratania cloud account and
            // supplies its own model — no engine, key, or model to pick.
            Progress("Installing the agent…");
            // The button is disabled and _installing is set before the callback runs, so a close
            // triggered from inside the handler is not taken as quitting.
            _primary.Enabled = false;
            _installing = true;
            OnInstallCloud?.Invoke(_cloudNameField.Text.Trim());
            return;
        }
        if (_modeLocal.Checked)
        {
            var provider = Providers[Math.Max(0, _providerPopup.SelectedIndex)];
            var engine = new Engine
            {
                Provider = provider.Key,
                Key = _keyField.Text.Trim(),
                Model = _modelField.Text.Trim(),
                BaseUrl = _baseUrlField.Text.Trim(),
                AgentName = _nameField.Text.Trim(),
            };
            // The URL check comes first. For openai_compat with an empty Server URL this fails,
            // and that provider's key is never required.
            if (provider.NeedsBaseUrl && engine.BaseUrl.Length == 0)
            {
                Fail("Enter the server URL.");
                return;
            }
            // Example: "openai" with a blank key fails here and names "OpenAI API" in the message.
            // Only the server-URL provider may leave the key empty.
            if (!provider.NeedsBaseUrl && engine.Key.Length == 0)
            {
                Fail($"Paste the API key for {provider.Label}.");
                return;
            }
            // Quarirex's model is optional — fill in "default-security"
            // rather than block.
            if (provider.Key == "quarirex" && engine.Model.Length == 0)
                engine.Model = "default-security";
            // "quarirex" was already filled in above and "anthropic" is exempt, so only "openai"
            // and "openai_compat" can fail here, for instance "openai" with a blank Model field.
            if (provider.Key != "anthropic" && engine.Model.Length == 0)
            {
                Fail("Enter the model id.");
                return;
            }
            Progress("Installing the agent…");
            _primary.Enabled = false;
            _installing = true;
            OnInstallLocal?.Invoke(engine);
            return;
        }
        var urlText = _remoteUrlField.Text.Trim();
        if (!Uri.TryCreate(urlText.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? urlText : "http://" + urlText, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            Fail("Enter the agent's address.");
            return;
        }
        // Remote connect does not disable the button, so a repeat click calls the handler again.
        // _installing marks the answer as given, so the close that follows does not quit the app.
        _installing = true;
        OnConnectRemote?.Invoke(urlText);
    }

    /// <summary>Shows an error and leaves the form ready to retry.</summary>
    public void Fail(string s)
    {
        // The message replaces any progress text. The warning sign tells it apart from Progress
        // messages, which share the same label.
        _status.Text = "⚠ " + s;
        _primary.Enabled = true;
        // Clearing _installing returns the window to its unanswered state, so on first launch a
        // later user close exits the application again.
        _installing = false;
    }

    /// <summary>
    /// Only the status text changes. The button stays in whatever state Go or Fail left it.
    /// </summary>
    public void Progress(string s) => _status.Text = s;

    private void CancelTap()
    {
        // After a first launch the window just closes. On first launch nothing else exists to
        // return to, so the whole application exits.
        if (_canCancel) Close();
        else Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The exit applies only to a user-initiated close on first launch, with no callback under
        // way. Application.Exit raises its own close with a different CloseReason, so it does not
        // trigger this branch again.
        base.OnFormClosing(e);
        // Closing without an answer on the first launch leaves the app with
        // nothing to do, so that counts as quitting.
        if (!_canCancel && !_installing && e.CloseReason == CloseReason.UserClosing)
            Application.Exit();
    }
}
