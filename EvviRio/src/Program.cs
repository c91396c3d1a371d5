using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EvviRio;

/// <summary>
/// Entry point. Parses the uninstall switches, enforces a single running copy, installs the
/// fatal-error handlers and runs the main form.
/// </summary>
static class Program
{
    /// <summary>Held for the life of the process: the named mutex the single-instance check uses. Keep the reference alive somewhere that cannot be collected.</summary>
    static Mutex? _instanceLock;

    [STAThread]
    static void Main()
    {
        // These three calls have to come before any window is created, and that includes the
        // uninstall confirmation dialog below.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        var args = Environment.GetCommandLineArgs();
        // The uninstall switch is handled before the mutex is taken, so removal works even while
        // another copy is running.
        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)
                          || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            // With silent set, no dialog is shown and the agent's data is kept, because deleteData
            // stays false.
            Uninstall(silent: args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                                         || a.Equals("/silent", StringComparison.OrdinalIgnoreCase)));
            return;
        }

        // One window only. A second launch raises the running copy and exits.
        _instanceLock = new Mutex(true, "Local\\BrataniaAgent.SingleInstance", out var created);
        // The mutex is in the Local namespace, so the single-instance rule holds per session only.
        // Another user's session can run its own copy.
        if (!created) { FocusRunningInstance(); return; }

        // Unhandled errors are logged and shown to the user.
        Application.ThreadException += (_, e) => Fatal(e.Exception);
        // ExceptionObject may not be an Exception; in that case Fatal receives null and the
        // message shows an empty error text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fatal(e.ExceptionObject as Exception);

        Application.Run(new MainForm());
        // Keeps the mutex reachable until the form closes. If it were collected earlier, a second
        // launch could take ownership.
        GC.KeepAlive(_instanceLock);
    }

    /// <summary>Closes any other running copy and starts the helper that removes this folder, optionally together with the agent's data.</summary>
    static void Uninstall(bool silent)
    {
        var deleteData = false;
        if (!silent)
        {
            var choice = Dialogs.ConfirmWithOption(null,
                "Remove Bratania Agent?",
                "The app will be removed from this PC. Your agent's settings, database and workspace are kept unless you tick the box below.",
                "Remove",
                "Also delete the local agent, its database and the app's settings");
            // A null result means the dialog was cancelled, and nothing is closed or removed.
            if (choice is null) return;
            deleteData = choice.Value;
        }

        // Every other Bratania process is closed first, together with its child processes.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("Bratania"))
        {
            // Skips this process so the uninstall run does not close itself.
            if (p.Id == Environment.ProcessId) continue;
            try
            {
                p.CloseMainWindow();
                // Each copy is asked to close its window first and gets up to 10 seconds. After
                // that it is killed along with its whole process tree.
                if (!p.WaitForExit(10_000)) p.Kill(true);
            }
            catch { }
        }

        // The message box appears only in interactive mode; a silent run that fails exits without
        // saying anything.
        if (!AppUpdater.StartUninstall(deleteData) && !silent)
            MessageBox.Show($"Could not start the removal helper. Delete this folder by hand:\r\n\r\n{AppContext.BaseDirectory}",
                            "Bratania Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    static void Fatal(Exception? e)
    {
        ControlServer.LogLine($"[fatal] {e}");
        MessageBox.Show($"Bratania Agent hit an unexpected error:\r\n\r\n{e?.Message}\r\n\r\nThe details are in {ControlServer.LogPath}",
                        "Bratania Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    const int SW_RESTORE = 9;

    /// <summary>Raise whichever copy already owns the mutex, so a second launch lands on that window.</summary>
    static void FocusRunningInstance()
    {
        try
        {
            var self = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
            {
                // Only a copy that has a visible main window is raised. A copy still starting up,
                // with no window yet, is skipped.
                if (p.Id != self.Id && p.MainWindowHandle != IntPtr.Zero)
                {
                    // SW_RESTORE (9) un-minimises the window before it is brought to the
                    // foreground.
                    ShowWindow(p.MainWindowHandle, SW_RESTORE);
                    SetForegroundWindow(p.MainWindowHandle);
                    break;
                }
            }
        }
        catch { }
    }
}
