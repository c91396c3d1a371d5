/*
 * Writes a batch launcher script into a per-user command directory and puts that directory at the
 * front of the current user's registry PATH. Install first checks that the target binary exists.
 * It then writes the launcher through a temporary file, unless a file without the marker already
 * sits at the command path. Next it calls AddToUserPath, which reads the raw PATH value, does
 * nothing if Contains already finds the directory, and otherwise prepends it and broadcasts a
 * settings change. Both stages report into one Report: a failed script write stops before PATH is
 * touched, while a PATH failure is only recorded as an issue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace EvviRio {
    /// <summary>Creates and repairs the ordinary command users can run outside the companion UI.</summary>
    public sealed class TerminalCommand {
        /// <summary>
        /// Available reflects only whether the command file exists, so it can be true for a kept
        /// foreign file. Managed is set when the file carries the marker, whether rewritten or
        /// already current.
        /// </summary>
        public sealed class Report {
            public List<string> Changed { get; } = new();
            public List<string> Issues { get; } = new();
            public bool Available;
            public bool Managed;
            public bool PathConfigured;
            public bool Ready => Available && PathConfigured;
        }

        const string Marker = "rem Managed by Bratania Agent: terminal command v1";

        public string CommandDirectory { get; }
        public string BinaryPath { get; }
        public string DataDirectory { get; }
        public string EnvironmentKey { get; }
        public string CommandPath => Path.Combine(CommandDirectory, "bratania-agent.cmd");

        /// <summary>
        /// A non-default environmentKey redirects the PATH edit to another HKCU subkey, and then no
        /// change broadcast is sent.
        /// </summary>
        public TerminalCommand(
            string commandDirectory,
            string binaryPath,
            string dataDirectory,
            string environmentKey = "Environment") {
            CommandDirectory = commandDirectory;
            BinaryPath = binaryPath;
            DataDirectory = dataDirectory;
            EnvironmentKey = environmentKey;
        }

        /// <summary>The launcher published for the current user.</summary>
        public static TerminalCommand Current => new(
            Path.Combine(Settings.LocalDataDir, "bin"),
            LocalAgent.BinaryPath,
            LocalAgent.AgentDir);

        /// <summary>The batch script that cmd.exe, PowerShell and other child processes run as the command.</summary>
        public string Launcher => string.Join("\r\n", new[] {
            "@echo off",
            Marker,
            "setlocal",
            "set \"BRATANIA_DATA_DIR=" + DataDirectory + "\"",
            "set \"BRATANIA_BINARY=" + BinaryPath + "\"",
            "if not exist \"%BRATANIA_BINARY%\" (",
            "  echo Bratania Agent is not installed. Open the Windows app and set up a local agent first.>&2",
            "  exit /b 127",
            ")",
            "if \"%~1\"==\"\" (",
            "  \"%BRATANIA_BINARY%\" tui",
            "  exit /b",
            ")",
            "if /i \"%~1\"==\"--version\" goto version",
            "if /i \"%~1\"==\"-v\" goto version",
            "\"%BRATANIA_BINARY%\" %*",
            "exit /b",
            ":version",
            "shift",
            "\"%BRATANIA_BINARY%\" version %1 %2 %3 %4 %5 %6 %7 %8 %9",
            "exit /b",
            ""});

        /// <summary>Use these lines only in the shell that is already open.</summary>
        public string ActivateInPowerShell => "$env:Path = \"" + CommandDirectory + ";\" + $env:Path";
        public string ActivateInCmd => "set \"PATH=" + CommandDirectory + ";%PATH%\"";

        /// <summary>Publishes the launcher and updates the user's registry PATH. Safe to run repeatedly.</summary>
        public Report Install() {
            var report = new Report();
            // Without the binary, nothing is written and the report has every flag false and no
            // issues.
            if (!File.Exists(BinaryPath)) return report;

            try {
                Directory.CreateDirectory(CommandDirectory);
                var existing = File.Exists(CommandPath) ? File.ReadAllText(CommandPath) : null;
                // The prefix check uses CRLF line endings and ordinal comparison, matching how
                // Launcher is joined.
                if (existing != null && !existing.StartsWith("@echo off\r\n" + Marker + "\r\n",
                        StringComparison.Ordinal)) {
                    report.Issues.Add("An existing command was kept at " + CommandPath + ".");
                } else {
                    // A missing file (null) always differs and gets written. Identical content is
                    // left alone and not listed as changed.
                    if (existing != Launcher) {
                        // The full script goes to a sibling .tmp file and is then moved over the
                        // target, so the .cmd is replaced by a single rename.
                        var next = CommandPath + ".tmp";
                        File.WriteAllText(next, Launcher);
                        File.Move(next, CommandPath, true);
                        report.Changed.Add(CommandPath);
                    }
                    report.Managed = true;
                }
                report.Available = File.Exists(CommandPath);
            } catch (Exception e) {
                report.Issues.Add("Could not install " + CommandPath + ": " + e.Message);
                // Returning here leaves PathConfigured false and skips the registry entirely.
                return report;
            }

            try {
                if (AddToUserPath()) report.Changed.Add("HKCU\\" + EnvironmentKey + " Path");
                // Set both when the directory was just added and when it was already present.
                report.PathConfigured = true;
            } catch (Exception e) {
                report.Issues.Add("Could not add " + CommandDirectory + " to your PATH: " + e.Message);
            }
            return report;
        }

        // The registry value is edited directly to preserve its current REG_SZ/REG_EXPAND_SZ. Calling
        // Environment.SetEnvironmentVariable would silently convert variable-bearing PATH values,
        // potentially freezing references such as %SystemRoot% for the next login too.
        bool AddToUserPath() {
            using var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey, true);
            // An existing Path keeps its kind. When there is none, ExpandString is used so later
            // %VAR% entries still expand.
            var kind = key.GetValueNames().Contains("Path", StringComparer.OrdinalIgnoreCase)
                ? key.GetValueKind("Path") : RegistryValueKind.ExpandString;
            // Reading unexpanded keeps references like %SystemRoot% literal, so writing the value
            // back does not bake in their current expansion.
            var current = key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            if (Contains(current, CommandDirectory)) return false;

            // Example: a value of "" or " ;; " becomes just the directory, and ";C:\Tools" becomes
            // "<dir>;C:\Tools". Prepending lets this command win over same-named ones later in
            // PATH.
            var updated = current.Trim().Trim(';').Length == 0 ? CommandDirectory : CommandDirectory + ";" + current.TrimStart(';');
            // Any kind other than String or ExpandString is written as ExpandString.
            key.SetValue("Path", updated, kind is RegistryValueKind.ExpandString or RegistryValueKind.String
                ? kind : RegistryValueKind.ExpandString);
            if (EnvironmentKey == "Environment") AnnounceEnvironmentChange();
            return true;
        }

        /// <summary>
        /// Entries are split on ';', blank ones are skipped, and each is compared after
        /// normalizing, ignoring case. For example, "\"C:\Tools\\"" matches "C:\Tools".
        /// </summary>
        public static bool Contains(string pathValue, string directory) {
            var want = NormalizePath(directory);
            return pathValue.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Any(e => e.Trim().Length > 0 && NormalizePath(e).Equals(want, StringComparison.OrdinalIgnoreCase));
        }

        static void AnnounceEnvironmentChange() {
            const uint WM_SETTINGCHANGE = 0x001A, SMTO_ABORTIFHUNG = 0x0002;
            // 0xFFFF is HWND_BROADCAST. Each top-level window gets up to 3000 ms, and hung windows
            // are skipped, so the call cannot block indefinitely. The result is ignored.
            SendMessageTimeout(new IntPtr(0xFFFF), WM_SETTINGCHANGE, IntPtr.Zero, "Environment",
                SMTO_ABORTIFHUNG, 3000, out _);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam,
            uint flags, uint timeout, out IntPtr result);

        internal static string NormalizePath(string p) {
            // If expansion or GetFullPath throws, the trimmed raw text is compared instead.
            // Trailing backslashes are removed on both sides, so "C:\" and "C:" compare equal.
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'))).TrimEnd('\\'); } catch { return p.Trim(); }
        }
    }
}
