/*
 * Builds the application's desktop dialogs from a few shared layout helpers. Each dialog gets a
 * fixed, auto-sizing form from Shell and a one-column TableLayoutPanel from Column. It then
 * appends controls top to bottom through Add, ending with a right-anchored button Row, and sizes
 * wrapped text and text boxes to Wrap's width so they line up. Most dialogs block in ShowDialog
 * and dispose the form through using. WebsiteCertificate instead shows its form without blocking,
 * returns it, and reports the user's choice through a callback.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvviRio;

/// <summary>
/// Ordinary desktop dialogs.
/// </summary>
public static class Dialogs
{
    // ── Shared building blocks ────────────────────────────────────────
    //
    // These helpers are the single place layout details live, so all dialogs
    // lay out the same way.

    private static Form Shell(string caption, IWin32Window? owner)
    {
        var f = new Form();
        f.Text = caption;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        // CenterParent needs an owner to centre on, so a null owner falls back to centring on the
        // screen.
        f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.AutoScaleMode = AutoScaleMode.Font;
        // No explicit size is ever set: AutoSize with GrowAndShrink makes the form fit the root
        // panel, which fits its rows.
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        return f;
    }

    /// The root is a single flow column: it grows with its content, so nothing
    /// can be clipped and nothing needs its own hand-computed position.
    private static TableLayoutPanel Column(Form f)
    {
        // Dock Fill plus AutoSize lets the panel both drive the form's size and fill it once
        // sized.
        var root = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 14, 16, 12),
        };
        f.Controls.Add(root);
        return root;
    }

    private static void Add(TableLayoutPanel root, Control c)
    {
        root.Controls.Add(c);
        // Every control gets its own AutoSize row, so the order of Add calls is exactly the
        // top-to-bottom order on screen.
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    }

    /// Wrapped labels and the buttons beneath them are aligned to one width
    /// so a two-line message never looks detached.
    private static int Wrap(Form f, int ems = 34) => Math.Max(f.LogicalToDeviceUnits(320), f.Font.Height * ems);

    /// <summary>
    /// MaximumSize with height 0 bounds only the width, so a long heading wraps onto as many lines
    /// as it needs instead of widening the dialog.
    /// </summary>
    private static Label Head(string s, Form f) => new()
    {
        Text = s,
        Font = new Font(f.Font, FontStyle.Bold),
        AutoSize = true,
        MaximumSize = new Size(Wrap(f), 0),
        Margin = new Padding(0, 0, 0, 6),
    };

    private static Label Body(string s, Form f) => new()
    {
        Text = s,
        AutoSize = true,
        MaximumSize = new Size(Wrap(f), 0),
        Margin = new Padding(0, 0, 0, 12),
    };

    /// <summary>
    /// The minimum size is scaled from 88×26 logical units, so at 150% scaling a button is at least
    /// 132×39 pixels. The left margin spaces buttons within a Row.
    /// </summary>
    private static Button Btn(string text, DialogResult result, Form f) => new()
    {
        Text = text,
        DialogResult = result,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(f.LogicalToDeviceUnits(88), f.LogicalToDeviceUnits(26)),
        Margin = new Padding(8, 0, 0, 0),
    };

    private static FlowLayoutPanel Row(params Control[] buttons)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            // Anchored right so the buttons sit at the dialog's bottom-right.
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0),
        };
        // Buttons appear left to right in argument order, so the last argument is the rightmost
        // button.
        p.Controls.AddRange(buttons);
        return p;
    }

    /// Returns the entered text, or null if cancelled.
    public static string? Prompt(IWin32Window? owner, string title, string message, string initial, string okTitle = "OK")
    {
        using var f = Shell(title, owner);
        var root = Column(f);
        var msg = Body(message, f);
        // A null initial value becomes an empty box rather than failing.
        var box = new TextBox { Text = initial ?? "", Margin = new Padding(0, 0, 0, 12) };
        var ok = Btn(okTitle, DialogResult.OK, f);
        var cancel = Btn("Cancel", DialogResult.Cancel, f);
        Add(root, msg);
        // A TextBox does not size its own width, so it is set to the same Wrap width as the
        // message above it.
        box.Width = Wrap(f);
        Add(root, box);
        Add(root, Row(ok, cancel));
        // AcceptButton and CancelButton map Enter and Esc to these buttons. Because each button
        // carries a DialogResult, a click also closes the modal form with that result.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // An empty entry is still returned as an empty string; only Cancel, Esc or closing the
        // window gives null.
        return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }

    /// Returns (url, name) or null if cancelled. The name becomes the label in the connection list.
    public static (string Url, string Name)? AgentPrompt(IWin32Window? owner, string title, string message)
    {
        using var f = Shell(title, owner);
        var root = Column(f);
        var msg = Body(message, f);

        static Label Caption(string s) => new()
        {
            Text = s,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 3),
        };

        var url = new TextBox { Text = "https://", Margin = new Padding(0, 0, 0, 10) };
        var name = new TextBox { PlaceholderText = "e.g. Production server — shown instead of the address", Margin = new Padding(0, 0, 0, 12) };
        var ok = Btn("Add", DialogResult.OK, f);
        var cancel = Btn("Cancel", DialogResult.Cancel, f);
        Add(root, msg);
        url.Width = name.Width = Wrap(f);
        Add(root, Caption("Address"));
        Add(root, url);
        Add(root, Caption("Name (optional)"));
        Add(root, name);
        Add(root, Row(ok, cancel));
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Places the caret after the prefilled scheme, so typing continues the address instead of
        // replacing it.
        f.Shown += (_, _) => { url.Focus(); url.SelectionStart = url.Text.Length; };
        // Neither value is trimmed or checked here; an unfilled name comes back as an empty
        // string, not null.
        return f.ShowDialog(owner) == DialogResult.OK ? (url.Text, name.Text) : null;
    }

    public static bool Confirm(IWin32Window? owner, string title, string message, string okTitle,
        string cancelTitle = "Cancel")
    {
        // The caption is fixed, so the title argument is shown as the bold heading inside the
        // dialog.
        using var f = Shell("Bratania Agent", owner);
        var root = Column(f);
        var ok = Btn(okTitle, DialogResult.OK, f);
        var cancel = Btn(cancelTitle, DialogResult.Cancel, f);
        Add(root, Head(title, f));
        Add(root, Body(message, f));
        Add(root, Row(ok, cancel));
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return f.ShowDialog(owner) == DialogResult.OK;
    }

    /// Like Confirm but with a checkbox the user must consciously set. Returns
    /// null when cancelled, otherwise the checkbox state.
    public static bool? ConfirmWithOption(IWin32Window? owner, string title, string message, string okTitle,
        string optionText)
    {
        using var f = Shell("Bratania Agent", owner);
        var root = Column(f);
        var check = new CheckBox
        {
            Text = optionText,
            AutoSize = true,
            MaximumSize = new Size(Wrap(f), 0),
            Margin = new Padding(0, 0, 0, 12),
        };
        var ok = Btn(okTitle, DialogResult.OK, f);
        var cancel = Btn("Cancel", DialogResult.Cancel, f);
        Add(root, Head(title, f));
        Add(root, Body(message, f));
        Add(root, check);
        Add(root, Row(ok, cancel));
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // The checkbox state is reported only on OK; any other way of closing gives null, even if
        // the box was ticked.
        return f.ShowDialog(owner) == DialogResult.OK ? check.Checked : null;
    }

    /// Trust-on-first-use for the agent's self-signed certificate. A previously
    /// approved certificate that now differs is a distinct, louder decision because
    /// it is also what interception looks like.
    public static bool TrustCertificate(IWin32Window? owner, AgentTrust.Presented p, string? previous)
    {
        using var f = Shell("Bratania Agent", owner);
        var root = Column(f);
        // Whether this is a first approval or a changed certificate depends only on previous being
        // null; the old and new values are not compared here.
        bool first = previous == null;
        var head = Head(first
            ? "Trust this agent's certificate?"
            : "This agent's certificate has changed", f);
        var body = Body(first
            ? p.Host + " uses a certificate the agent made for itself, so Windows cannot verify it. "
              + "Compare the fingerprint with the one the agent shows under Settings ▸ Sign-in and "
              + "security ▸ HTTPS, then trust it once."
            : "The certificate " + p.Host + " presents is not the one you approved before. That "
              + "happens after the agent was reinstalled or regenerated its certificate — or if "
              + "something sits between you and it. Check the fingerprint in the agent's Settings "
              + "before trusting it again.", f);
        // Selectable rather than a label so the values can be copied.
        var details = new TextBox
        {
            Text = "Certificate: " + p.Subject + "\r\n"
                 + "Valid until: " + p.NotAfter + "\r\n"
                 + "SHA-256: " + p.Fingerprint
                 + (first ? "" : "\r\n\r\nPreviously approved: " + previous),
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            ScrollBars = ScrollBars.Vertical,
            Width = Wrap(f, 44),
            Height = f.Font.Height * (first ? 5 : 7),
            Margin = new Padding(0, 0, 0, 12),
        };
        var ok = Btn(first ? "Trust and Connect" : "Trust the New Certificate", DialogResult.OK, f);
        var cancel = Btn("Cancel", DialogResult.Cancel, f);
        Add(root, head);
        Add(root, body);
        Add(root, details);
        Add(root, Row(ok, cancel));
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Clears any selection in the read-only details box and puts focus on the trust button, so
        // Enter approves and Esc cancels.
        f.Shown += (_, _) => { details.SelectionLength = 0; ok.Focus(); };
        return f.ShowDialog(owner) == DialogResult.OK;
    }

    /// Shown without blocking. The user's choice is reported exactly once
    /// through <paramref name="decided"/>; closing the window counts as Cancel.
    public static Form WebsiteCertificate(Form owner, BrowserCertificate c, BrowserCertificate? previous, string context,
        Action<BrowserCertificateRequest.Decision> decided)
    {
        // No using here: the form outlives this call, and closing a modeless form disposes it.
        var f = Shell("Bratania Agent", owner);
        // Manual placement lets the Shown handler below position the form relative to its owner.
        f.StartPosition = FormStartPosition.Manual;
        var root = Column(f);
        // A previous certificate with the same fingerprint does not count as changed and gets the
        // ordinary review wording.
        bool changed = previous != null && previous.Fingerprint != c.Fingerprint;
        var details = new TextBox
        {
            Text = "Certificate: " + c.Subject + "\r\n"
                 + "Valid from: " + c.ValidFrom.ToLocalTime().ToString("d MMM yyyy") + "\r\n"
                 + "Valid until: " + c.ValidUntil.ToLocalTime().ToString("d MMM yyyy HH:mm")
                 + "\r\n\r\nSHA-256 fingerprint\r\n" + c.FormattedFingerprint
                 + (changed ? "\r\n\r\nPreviously approved\r\n" + previous!.FormattedFingerprint : "")
                 + "\r\n\r\nContinue Once applies to this visit in this tab. Remember Certificate saves approval "
                 + "for this exact HTTPS host, port and certificate in Bratania's browser. A changed certificate "
                 + "needs a new decision. Nothing is installed in Windows or Chrome.",
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            ScrollBars = ScrollBars.Vertical,
            Width = Wrap(f, 46),
            Height = f.Font.Height * (changed ? 14 : 11),
            Margin = new Padding(0, 0, 0, 12),
            AccessibleName = "Certificate details",
        };
        // DialogResult.None keeps a click from closing the form by itself, so every path goes
        // through Decide and reports exactly once.
        var cancel = Btn("Cancel", DialogResult.None, f);
        var once = Btn("Continue Once", DialogResult.None, f);
        var remember = Btn("Remember Certificate", DialogResult.None, f);
        bool done = false;
        // closed records that the form is already closing, so Decide does not call Close again
        // from inside FormClosed.
        bool closed = false;

        void Decide(BrowserCertificateRequest.Decision d)
        {
            if (done) return;
            done = true;
            decided(d);
            // For example, clicking Continue Once runs Decide(Once): done becomes true, the
            // callback gets Once, and Close fires FormClosed. That handler's Decide(Cancel) then
            // returns at once because done is already set.
            if (!closed && !f.IsDisposed) f.Close();
        }

        cancel.Click += (_, _) => Decide(BrowserCertificateRequest.Decision.Cancel);
        once.Click += (_, _) => Decide(BrowserCertificateRequest.Decision.Once);
        remember.Click += (_, _) => Decide(BrowserCertificateRequest.Decision.Remember);
        // Closing through the title bar or the owner reaches this with done still false, so it
        // reports Cancel.
        f.FormClosed += (_, _) => { closed = true; Decide(BrowserCertificateRequest.Decision.Cancel); };
        Add(root, Head(changed ? "This website's certificate has changed" : "Review this website's certificate", f));
        Add(root, Body("Bratania cannot verify who issued this certificate. Confirm the fingerprint with the server owner before continuing.\r\n\r\n"
            + c.Origin.Address + "\r\n" + context, f));
        Add(root, details);
        Add(root, Row(cancel, once, remember));
        // Esc performs a click on the cancel button. With no AcceptButton, Enter activates the
        // focused button, which starts as Cancel.
        f.CancelButton = cancel;
        f.Shown += (_, _) =>
        {
            details.SelectionLength = 0;
            cancel.Focus();
            // Centres horizontally and places the form a third of the way down the owner. For an
            // 1200×900 owner and a 600×450 dialog, the offsets are 300 and 150. Math.Max keeps a
            // dialog larger than its owner from moving left of or above it.
            var bounds = owner.Bounds;
            f.Location = new Point(
                bounds.Left + Math.Max(0, (bounds.Width - f.Width) / 2),
                bounds.Top + Math.Max(0, (bounds.Height - f.Height) / 3));
        };
        // Show with an owner keeps the dialog above the main window without blocking it, and the
        // method returns straight away.
        f.Show(owner);
        f.Activate();
        return f;
    }

    /// Single place to show a server-generated password. The value is selectable (never a label),
    /// word-wrapped, and accompanied by a one-click copy rather than an automatic clipboard write.
    public static void Credentials(IWin32Window? owner, string title, string message, string password)
    {
        using var f = Shell("Bratania Agent", owner);
        var root = Column(f);
        // A borderless read-only text box in the control colour looks like a label but lets the
        // message be selected and scrolled.
        var body = new TextBox
        {
            Text = message,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control,
            ScrollBars = ScrollBars.Vertical,
            Width = Wrap(f, 44),
            Height = f.Font.Height * 8,
            Margin = new Padding(0, 0, 0, 12),
        };
        var copy = Btn("Copy Password", DialogResult.None, f);
        var ok = Btn("OK", DialogResult.OK, f);
        copy.Click += (_, _) =>
        {
            // With an empty password the button does nothing. A clipboard failure is swallowed and
            // the label stays "Copy Password", so no success is shown.
            if (string.IsNullOrEmpty(password)) return;
            try { Clipboard.SetText(password); copy.Text = "Copied"; } catch { }
        };
        Add(root, Head(title, f));
        Add(root, body);
        Add(root, Row(copy, ok));
        f.AcceptButton = ok;
        // Enter and Esc both close through OK; the dialog returns nothing, so how it closed does
        // not matter.
        f.CancelButton = ok;
        f.Shown += (_, _) => { body.SelectionLength = 0; ok.Focus(); };
        f.ShowDialog(owner);
    }

    public static void Info(IWin32Window? owner, string title, string message)
    {
        // The result is discarded because the only button is OK.
        _ = MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
