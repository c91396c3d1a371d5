/*
 * The window gathers an install folder and two options, then runs Program.Install on a worker
 * thread and posts its progress and status callbacks back to the UI with BeginInvoke. At
 * construction Program.DetectExisting looks for an earlier install, and its answer picks the
 * folder shown, the blurb, and whether the main button reads Install, Reinstall or Upgrade. Run
 * and OnFormClosing share the _working and _done flags: a running install cannot be closed, and
 * after success the same button closes the window. Install does not throw when registration fails,
 * so Run reads Program.RegisterError after Install returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Windows.Forms.AnchorStyles;
using static System.Windows.Forms.AutoSizeMode;
using static System.Windows.Forms.FormBorderStyle;
using static System.Windows.Forms.FormStartPosition;
using static System.Windows.Forms.SizeType;

namespace ZalvoTec;

/// <summary>
/// The whole installer is this one window: where, go, done. Everything load-bearing is
/// in Program.cs — this only gathers the one decision a setup program normally asks.
/// </summary>
internal sealed class SetupForm : Form
{
    readonly TextBox _dir = new();
    readonly CheckBox _desktop = new();
    readonly CheckBox _launch = new();
    readonly Button _install = new();
    readonly Button _close = new();
    readonly ProgressBar _bar = new();
    readonly Label _status = new();
    /// <summary>
    /// Set once an install succeeds; from then on the main button closes the form instead of
    /// installing again.
    /// </summary>
    bool _done;
    /// <summary>
    /// True while Run is installing; it turns away a second click and stops the window from
    /// closing.
    /// </summary>
    bool _working;

    public SetupForm(string target)
    {
        Text = "AlleVel";
        FormBorderStyle = FixedDialog;
        StartPosition = CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = GrowAndShrink;
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        var v = Assembly.GetExecutingAssembly().GetName().Version;
        var version = v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";

        // A null folder means no registry entry or default folder holds the exe, so this is a
        // fresh install.
        var (existing, installedVersion) = Program.DetectExisting();

        // Everything is sized in this screen's units rather than the numbers a 96-dpi
        // desktop happens to use — otherwise the same window comes out a different shape
        // and a different width at 150% scaling.
        var wide = Math.Max(LogicalToDeviceUnits(460), Font.Height * 34);

        var title = new Label
        {
            Text = "Bratania Agent",
            Font = new Font(Font.FontFamily, 17, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2)
        };
        // A reinstall and an upgrade are the same job; saying so is what stops a second
        // copy appearing in Settings when Browse… lands somewhere new.
        var blurb = new Label
        {
            Text = existing == null
                ? $"Version {version} — your autonomous agent and the browser it drives, in one window."
                : installedVersion == version
                    ? $"Version {version} is already installed here — this will reinstall it."
                    : $"Upgrading the version {installedVersion ?? "already"} installed here to {version}.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new Size(wide, 0),
            Margin = new Padding(0, 0, 0, 12)
        };

        var where = new Label { Text = "Install to", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        // An existing install's folder takes priority over the command-line or default target, so
        // an upgrade replaces it in place.
        _dir.Text = existing ?? target;
        _dir.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _dir.Margin = new Padding(0, 0, 6, 0);
        var browse = new Button { Text = "Browse…", AutoSize = true, AutoSizeMode = GrowAndShrink, Margin = new Padding(0) };
        browse.Click += (_, _) =>
        {
            // Opens at whatever the text box holds, so it starts at the current choice.
            using var f = new FolderBrowserDialog { SelectedPath = _dir.Text, Description = "Where should Bratania Agent go?" };
            // Appends the app's own folder name, as the install refuses a folder that holds other
            // files.
            if (f.ShowDialog(this) == DialogResult.OK) _dir.Text = Path.Combine(f.SelectedPath, "Bratania Agent");
        };
        var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = GrowAndShrink, MinimumSize = new Size(wide, 0), Margin = new Padding(0, 0, 0, 10) };
        // The 100 percent column gives the text box all the width the autosized Browse button
        // leaves.
        row.ColumnStyles.Add(new ColumnStyle(Percent, 100));
        row.ColumnStyles.Add(new ColumnStyle());
        row.Controls.Add(_dir, 0, 0);
        row.Controls.Add(browse, 1, 0);

        var note = new Label
        {
            Text = "Installs for you only, so it needs no administrator rights — and the app can keep itself up to date afterwards without asking for any.",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new Size(wide, 0),
            Margin = new Padding(0, 0, 0, 12)
        };

        _desktop.Text = "Create a Desktop shortcut";
        _desktop.AutoSize = true;
        _desktop.Margin = new Padding(0, 0, 0, 2);
        _launch.Text = "Open Bratania Agent when finished";
        _launch.Checked = true;
        _launch.AutoSize = true;
        _launch.Margin = new Padding(0, 0, 0, 12);

        _bar.Height = LogicalToDeviceUnits(16);
        _bar.Width = wide;
        _bar.Margin = new Padding(0, 0, 0, 4);
        _bar.Visible = false;
        _status.ForeColor = SystemColors.GrayText;
        _status.AutoSize = true;
        _status.MaximumSize = new Size(wide, 0);
        _status.Margin = new Padding(0, 0, 0, 10);

        // For example, with 0.4.75 installed and this setup at 0.4.76 the button reads Upgrade;
        // with no install it reads Install.
        _install.Text = existing == null ? "Install" : installedVersion == version ? "Reinstall" : "Upgrade";
        _install.AutoSize = true;
        _install.AutoSizeMode = GrowAndShrink;
        _install.MinimumSize = new Size(LogicalToDeviceUnits(96), LogicalToDeviceUnits(28));
        _install.Margin = new Padding(0, 0, 8, 0);
        _install.Click += async (_, _) => await Run();
        _close.Text = "Cancel";
        _close.AutoSize = true;
        _close.AutoSizeMode = GrowAndShrink;
        _close.MinimumSize = new Size(LogicalToDeviceUnits(96), LogicalToDeviceUnits(28));
        _close.Margin = new Padding(0);
        _close.Click += (_, _) => Close();

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = GrowAndShrink,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0)
        };
        buttons.Controls.Add(_install);
        buttons.Controls.Add(_close);

        // One full-width row per control. Nested panels collapsed to zero rows once AutoSize
        // was involved, which is what left the title stacked on the buttons.
        var page = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 18, 22, 16)
        };
        // Each control gets its own autosized row in the single-column page, in this order from
        // top to bottom.
        foreach (Control c in new Control[] { title, blurb, where, row, note, _desktop, _launch, _bar, _status, buttons })
        {
            page.Controls.Add(c);
            page.RowStyles.Add(new RowStyle());
        }
        Controls.Add(page);

        // Enter also clicks the main button, which reaches Run even mid-install; the _working
        // check turns that away.
        AcceptButton = _install;
    }

    async Task Run()
    {
        // After a successful install the button reads Finish, so a click only closes.
        if (_done) { Close(); return; }
        if (_working) return;
        // A blank box is refused here; Install resolves any other text to a full path itself.
        var target = _dir.Text.Trim();
        if (target.Length == 0)
        {
            _status.Text = "Pick a folder first.";
            return;
        }
        _working = true;
        _install.Enabled = false;
        _close.Enabled = false;
        _dir.Enabled = false;
        _bar.Visible = true;
        _bar.Value = 0;
        // Read on the UI thread before Task.Run, because controls must not be touched from the
        // worker.
        var desktop = _desktop.Checked;
        try
        {
            // BeginInvoke posts each update without blocking the worker. Extract reports up to 95
            // and Install ends with 100, and the clamp keeps the bar's Value in range either way.
            await Task.Run(() => Program.Install(target, desktop,
                pct => BeginInvoke(() => _bar.Value = Math.Clamp(pct, 0, 100)),
                s => BeginInvoke(() => _status.Text = s)));
            // The await resumes on the UI thread, so the controls can be set directly from here
            // on.
            _status.Text = Program.RegisterError == null ? "Bratania Agent is installed." : "Installed, but not listed in Installed apps.";
            if (Program.RegisterError != null)
                // Said out loud, because a silent miss here is how people end up with a
                // copy they cannot find a way to remove.
                MessageBox.Show(this, "Bratania Agent is installed and will run, but Windows would not record it in Settings ▸ Installed apps:\r\n\r\n" + Program.RegisterError + "\r\n\r\nSecurity software blocking the uninstall registry key is the usual cause. The app repairs the entry itself the next time it starts.",
                    "AlleVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Set again because the last posted progress update may not have run yet.
            _bar.Value = 100;
            _done = true;
            _install.Text = "Finish";
            _install.Enabled = true;
            _close.Visible = false;
            // _working is cleared before Close because OnFormClosing cancels any close while it is
            // true; the finally block would run too late.
            if (_launch.Checked) { Program.Launch(target); _working = false; Close(); }
        }
        catch (Exception e)
        {
            // On failure the inputs are re-enabled so another folder can be tried; the exception's
            // message is the only detail shown.
            _status.Text = "";
            _bar.Visible = false;
            MessageBox.Show(this, e.Message, "AlleVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _install.Enabled = true;
            _close.Enabled = true;
            _dir.Enabled = true;
        }
        finally
        {
            // Also runs after a failure, so a later click can start a new attempt.
            _working = false;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The Cancel button is disabled during an install, but the title-bar close still arrives
        // here and is refused.
        if (_working) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}
