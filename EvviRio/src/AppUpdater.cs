/*
 * Checks a JSON manifest for a newer build, then downloads and verifies its zip. The folder swap
 * is handed to a detached PowerShell script because the running process still holds its own files.
 * Check starts CheckAsync, which fills Current and moves CurrentPhase. Install then runs
 * InstallAsync on Current: it downloads, hashes, extracts, locates the app folder, probes write
 * access and calls Relaunch. Every phase change goes through the CurrentPhase setter, and
 * RunDetached also drives uninstall while SyncInstallRegistration keeps the per-user Add/Remove
 * Programs entry current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Diagnostics;
using System.Text.Json;
using System.Text;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Http.Headers;


namespace EvviRio { public sealed class AppUpdater {
    public const string DefaultBase = "https://updates.bratania.example/binary-win";
    /// <summary>
    /// Read from Settings on every access, so a changed update base applies to the next manifest
    /// request and the next relative zip URL without a restart.
    /// </summary>
    public static string Base => Settings.UpdateBase;
    /// <summary>
    /// Called through Ui.Post with each distinct new phase; because the setter drops equal values,
    /// subscribers never get the same phase twice in a row.
    /// </summary>
    public Action<Phase>? OnPhase;

    /// <summary>
    /// Subkey under HKCU used by SyncInstallRegistration; UninstallScript deletes the same path
    /// written out in its own text, so both spellings must change together.
    /// </summary>
    const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrataniaAgent";

    Phase _phase = Phase.Idle;
    public Phase CurrentPhase {
        get => _phase;
        private set {
            // Equality covers stage, text and percent, so setting Downloading(42) twice fires once
            // while Downloading(43) fires again; this caps progress callbacks at one per percent
            // step.
            if (_phase == value) return;
            _phase = value;
            // The lambda captures value rather than reading _phase, so the callback reports the
            // phase that was set here even if another change lands before the posted action runs.
            Ui.Post(() => OnPhase?.Invoke(value));
        }
    }
    /// <summary>
    /// Holds the release from the last check that found a newer version, and is cleared by a check
    /// that finds nothing newer; failed checks leave it unchanged.
    /// </summary>
    public Release? Current { get; private set; }

    /// <summary>
    /// By the time a Release is built, Zip is an absolute URL because relative names get Base
    /// prepended. Sha256 is already lowercase, so it compares directly with the digest InstallAsync
    /// computes.
    /// </summary>
    public sealed record Release(string Version, string Zip, string Sha256, string Notes);

    /// <summary>
    /// Value type with field-wise equality so the setter can skip repeats; Text carries the version
    /// for Available and the message for Failed, and Percent is only meaningful for Downloading.
    /// </summary>
    public readonly struct Phase : IEquatable<Phase> {
        public static readonly Phase Idle = new(Stage.Idle, null, 0);
        public static readonly Phase Checking = new(Stage.Checking, null, 0);
        public static Phase Available(string v) => new(Stage.Available, v, 0);
        public static Phase Downloading(int pct) => new(Stage.Downloading, null, pct);
        public static readonly Phase Installing = new(Stage.Installing, null, 0);
        public static readonly Phase Restarting = new(Stage.Restarting, null, 0);
        public static Phase Failed(string m) => new(Stage.Failed, m, 0);
        public static readonly Phase UpToDate = new(Stage.UpToDate, null, 0);
        public Stage Stage { get; }
        public string? Text { get; }
        public int Percent { get; }
        private Phase(Stage s, string? t, int p) { Stage = s; Text = t; Percent = p; }
        public bool Equals(Phase o) => Stage == o.Stage && Text == o.Text && Percent == o.Percent;
        public override bool Equals(object? o) => o is Phase p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(Stage, Text, Percent);
        public static bool operator ==(Phase a, Phase b) => a.Equals(b);
        public static bool operator !=(Phase a, Phase b) => !a.Equals(b);
    }
    public enum Stage { Idle, Checking, Available, Downloading, Installing, Restarting, Failed, UpToDate }

    AppUpdater() { }
    /// <summary>
    /// The constructor is private and this is the only instance, so _busy, _timer and Current exist
    /// once for the whole process.
    /// </summary>
    public static readonly AppUpdater Shared = new();

    /// <summary>
    /// One client serves both the manifest and the zip; its 10-minute Timeout bounds the whole
    /// download, while the manifest request also carries its own 15-second token.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// True while CheckAsync runs, so overlapping timer and manual checks are refused; installs are
    /// guarded by the phase check instead.
    /// </summary>
    bool _busy;

    public void Start() {
        // First check shortly after start, then a repeating timer of 6×60×60×1000 = 21,600,000 ms,
        // i.e. every six hours, created inside Ui.Post.
        Ui.After(8, () => Check(false));
        Ui.Post(() => {
            _timer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
            _timer.Tick += (_, _) => Check(false);
            _timer.Start();
        });
    }

    public void Check(bool manual) {
        // A check during download, install or restart is dropped, so it cannot replace Current or
        // overwrite the progress label mid-install.
        if (CurrentPhase.Stage is Stage.Downloading or Stage.Installing or Stage.Restarting) return;
        if (_busy) { ControlServer.LogLine("[app-update] a check is already running — skipped"); return; }
        // Only manual checks show Checking; background checks stay silent unless they find a newer
        // build.
        if (manual) CurrentPhase = Phase.Checking;
        // Fire-and-forget is acceptable here because CheckAsync catches every exception itself and
        // always clears _busy in finally.
        _ = CheckAsync(manual);
    }

    async Task CheckAsync(bool manual) {
        _busy = true;
        try {
            // The Unix-seconds query value changes the URL every second and, together with the
            // no-cache header, keeps intermediate caches from serving an old manifest.
            var url = Base + "/evvirio-manifest.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int status; string body;
            using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                // The same token bounds both the send and the body read; expiry surfaces as
                // OperationCanceledException in the first catch below.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using var resp = await Http.SendAsync(req, deadline.Token);
                status = (int)resp.StatusCode;
                body = await resp.Content.ReadAsStringAsync(deadline.Token);
            }
            // A non-200 response becomes an empty object, so the missing-field branch runs and
            // reports the status; a 404 gives "could not read the release list (HTTP 404)".
            var j = status == 200 ? Json.ParseObject(body) : new();
            var ver = Json.Str(j, "version");
            var zip = Json.Str(j, "zip");
            var hash = Json.Str(j, "sha256");
            // Version, zip and sha256 are all required; notes is optional and defaults to an empty
            // string.
            if (string.IsNullOrEmpty(ver) || string.IsNullOrEmpty(zip) || string.IsNullOrEmpty(hash)) {
                ControlServer.LogLine("[app-update] could not read the release list (HTTP " + status + ")");
                if (manual) CurrentPhase = Phase.Failed("could not read the release list (HTTP " + status + ")");
                else if (CurrentPhase.Stage == Stage.Checking) CurrentPhase = Phase.Idle;
                return;
            }
            // A zip value starting with "http" in any case, including "https", is used as is; a
            // bare name like "app.zip" becomes Base + "/app.zip".
            var rel = new Release(ver, zip.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? zip : Base + "/" + zip,
                hash.ToLowerInvariant(), Json.Str(j, "notes") ?? "");
            // Only a strictly newer manifest version is offered; an equal or older one counts as
            // up to date.
            if (LocalAgent.VersionLess(Settings.AppVersion, rel.Version)) {
                Current = rel;
                CurrentPhase = Phase.Available(rel.Version);
                ControlServer.LogLine($"[app-update] {rel.Version} available (running {Settings.AppVersion})");
            } else {
                Current = null;
                ControlServer.LogLine($"[app-update] up to date ({Settings.AppVersion}, newest is {rel.Version})");
                // UpToDate is shown only when the user asked, so the periodic check does not flash
                // a message.
                CurrentPhase = manual ? Phase.UpToDate : Phase.Idle;
            }
        } catch (OperationCanceledException) {
            // our own 15s deadline, not a user cancel — say so rather than
            // reporting it as a failed download
            ControlServer.LogLine("[app-update] the release list did not answer within 15s");
            if (manual) CurrentPhase = Phase.Failed("the release list did not answer — check the connection");
            else if (CurrentPhase.Stage == Stage.Checking) CurrentPhase = Phase.Idle;
        } catch (Exception e) {
            // Any other error, such as DNS, TLS or JSON parsing, ends here; its message reaches
            // the UI only for manual checks.
            ControlServer.LogLine($"[app-update] check failed: {e.Message}");
            if (manual) CurrentPhase = Phase.Failed("could not read the release list (" + e.Message + ")");
            else if (CurrentPhase.Stage == Stage.Checking) CurrentPhase = Phase.Idle;
        } finally { _busy = false; }
    }

    public void Install() {
        // With nothing cached, Install falls back to a manual check, and the user must press
        // Install again once Available appears.
        if (Current == null) { Check(true); return; }
        if (CurrentPhase.Stage is Stage.Downloading or Stage.Installing or Stage.Restarting) return;
        // Downloading(0) is set before the task starts, so a second Install call hits the guard
        // above immediately.
        CurrentPhase = Phase.Downloading(0);
        _ = InstallAsync(Current);
    }

    async Task InstallAsync(Release rel) {
        // The work folder is per version under temp; a leftover from an earlier attempt at the
        // same version is deleted first, and failures there are ignored.
        var work = Path.Combine(Path.GetTempPath(), "bratania-update-" + rel.Version);
        try {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            Directory.CreateDirectory(work);
            var zipPath = Path.Combine(work, "app.zip");

            // download — the current build keeps running until the swap
            using (var resp = await Http.GetAsync(rel.Zip, HttpCompletionOption.ResponseHeadersRead)) {
                if (!resp.IsSuccessStatusCode) { CurrentPhase = Phase.Failed("download failed: HTTP " + (int)resp.StatusCode); return; }
                // Without a Content-Length header total stays 0, so progress remains at
                // Downloading(0) until the hash step.
                var total = resp.Content.Headers.ContentLength ?? 0L;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(zipPath);
                var buffer = new byte[128 * 1024];
                long done = 0; int lastPct = -1;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0) {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    if (total > 0) {
                        // Multiplying before dividing in long keeps precision: 5,000,000 of
                        // 20,000,000 bytes gives 500,000,000 / 20,000,000 = 25.
                        var pct = (int)(done * 100 / total);
                        if (pct != lastPct) { lastPct = pct; CurrentPhase = Phase.Downloading(pct); }
                    }
                }
            }

            using (var f = File.OpenRead(zipPath)) {
                // The write stream was closed when the using block above ended, so the whole file
                // is hashed; a mismatch stops before anything is extracted.
                var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f)).ToLowerInvariant();
                if (digest != rel.Sha256) { CurrentPhase = Phase.Failed("the download is damaged (checksum mismatch)"); return; }
            }

            CurrentPhase = Phase.Installing;
            var extracted = Path.Combine(work, "extracted");
            Directory.CreateDirectory(extracted);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extracted, true);
            // Deleting the zip is best effort, since the swap script removes the whole work folder
            // afterwards.
            try { File.Delete(zipPath); } catch { }

            // Bratania.exe may sit at the archive root or in one subfolder directly below it;
            // nothing deeper is searched.
            var staged = FindAppFolder(extracted);
            if (staged == null) { CurrentPhase = Phase.Failed("the archive has no Bratania.exe inside"); return; }

            // Trimming the trailing separator makes GetDirectoryName return the real parent and
            // lets target + ".old-…" form a sibling folder name.
            var target = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var parent = Path.GetDirectoryName(target);
            // The swap renames the install folder inside its parent, so write access is needed on
            // the parent itself; it is tested by really creating a file there.
            if (parent == null || !CanWrite(parent)) {
                CurrentPhase = Phase.Failed($"no permission to replace {target} — reinstall with the setup program");
                return;
            }
            ControlServer.LogLine($"[app-update] installing {rel.Version} at {target} — relaunching");
            CurrentPhase = Phase.Restarting;
            Relaunch(target, staged, rel.Version, work);
        } catch (Exception e) {
            ControlServer.LogLine("[app-update] failed: " + e);
            CurrentPhase = Phase.Failed(e.Message);
        }
    }

    static string? FindAppFolder(string root) {
        if (File.Exists(Path.Combine(root, "Bratania.exe"))) return root;
        foreach (var d in Directory.GetDirectories(root))
            if (File.Exists(Path.Combine(d, "Bratania.exe"))) return d;
        return null;
    }

    static bool CanWrite(string dir) {
        try {
            // A random name avoids clashing with a leftover or concurrent probe; any exception
            // during create or delete counts as not writable.
            var probe = Path.Combine(dir, ".bratania-write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// The script polls AppPid up to 120 times at 500 ms, about 60 seconds, and then goes ahead
    /// with the swap whether or not the process has gone.
    /// </summary>
    void Relaunch(string target, string staged, string version, string work) {
        // All the filesystem work — including waiting for us to release the handles — happens
        // in a detached helper; the live process must exit first, or its own .dll would be locked.
        var script = Path.Combine(Path.GetTempPath(), "bratania-swap-" + version + ".ps1");
        // Sibling backup name; a target ending in "App" with version 2.1 gives "App.old-2.1".
        var backup = target + ".old-" + version;
        File.WriteAllText(script, SwapScript(), new UTF8Encoding(false));
        // Each key matches a param name in SwapScript, so renaming one side without the other
        // leaves that script variable empty.
        var ok = RunDetached(script, new() {
            ["-AppPid"] = Environment.ProcessId.ToString(),
            ["-Target"] = target, ["-Staged"] = staged, ["-Backup"] = backup, ["-Work"] = work,
            ["-Exe"] = Path.Combine(target, "Bratania.exe"), ["-Log"] = ControlServer.LogPath,
            ["-FailMark"] = FailMarkPath,
        });
        // When the helper fails to start, the app keeps running the old build and the extracted
        // files stay in the work folder.
        if (!ok) {
            CurrentPhase = Phase.Failed("could not start the installer helper");
            return;
        }
        // let the 'Restarting…' label show for a beat before the window goes away
        Ui.After(0.3, Application.Exit);
    }

    // The helper runs after this process is gone, so a failure at the swap has
    // nobody watching — it leaves this note and the next launch says so in-app.
    static string FailMarkPath => Path.Combine(Settings.LocalDataDir, "update-failed.txt");

    /// <summary>
    /// The note is deleted before it is shown, so each failure is reported on one launch only; an
    /// empty note is dropped silently and IO errors are swallowed.
    /// </summary>
    public void ReportPreviousFailure() {
        try {
            if (!File.Exists(FailMarkPath)) return;
            var text = File.ReadAllText(FailMarkPath).Trim();
            File.Delete(FailMarkPath);
            if (text.Length == 0) return;
            ControlServer.LogLine("[app-update] the previous attempt failed: " + text);
            Ui.After(2, () => CurrentPhase = Phase.Failed(text));
        } catch { }
    }

    // ===== Add/Remove Programs =====

    public static void SyncInstallRegistration() {
        try {
            // Per-user means the install folder sits under LocalApplicationData\Programs; the
            // appended separator stops a folder like "Programs2" from matching the prefix.
            var dir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var per = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            if (!dir.StartsWith(Path.TrimEndingDirectorySeparator(per) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;                                    // not a per-user install

            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey, true)) {
                if (key != null) {
                    // only ours — never touch another copy's entry
                    if (key.GetValue("InstallLocation") is not string prev || prev.Length == 0) return;
                    if (!Path.TrimEndingDirectorySeparator(prev).Equals(dir, StringComparison.OrdinalIgnoreCase)) return;
                    // Nothing is written when the recorded version already matches, so ordinary
                    // launches leave the registry alone.
                    if (key.GetValue("DisplayVersion") as string == Settings.AppVersion) return;
                    key.SetValue("DisplayVersion", Settings.AppVersion);
                    ControlServer.LogLine("[app-update] recorded version is now " + Settings.AppVersion);
                    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
            }
            // No entry at all: we know this folder is the per-user install, so put it
            // on the list.
            using var created = Registry.CurrentUser.CreateSubKey(UninstallKey, true);
            if (created == null) return;
            var exe = Path.Combine(dir, "Bratania.exe");
            created.SetValue("DisplayName", "Bratania Agent");
            created.SetValue("DisplayVersion", Settings.AppVersion);
            created.SetValue("Publisher", "Bratania");
            created.SetValue("DisplayIcon", exe);
            created.SetValue("InstallLocation", dir);
            // The executable path is quoted so spaces in the install folder survive when the
            // uninstall command is run.
            created.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            created.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --silent");
            created.SetValue("NoModify", 1, RegistryValueKind.DWord);
            created.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            ControlServer.LogLine("[app-update] re-created the missing Add/Remove Programs entry");
        } catch (Exception e) {
            ControlServer.LogLine("[app-update] could not record the install: " + e.Message);
        }
    }

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    // ===== uninstall =====

    // Write-then-delete: the helper script sits under %TEMP%, which the install
    // directory's own cleanup never touches.
    public static bool StartUninstall(bool alsoRemoveData) {
        // The script name under temp is fixed and overwritten on each call; false means the script
        // could not be written or the helper did not start.
        var target = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var script = Path.Combine(Path.GetTempPath(), "bratania-uninstall.ps1");
        try {
            File.WriteAllText(script, UninstallScript(), new UTF8Encoding(false));
        } catch (Exception e) {
            ControlServer.LogLine("[uninstall] " + e.Message);
            return false;
        }
        // RemoveData travels as "1" or "0" because the script compares the string to '1'.
        return RunDetached(script, new() {
            ["-AppPid"] = Environment.ProcessId.ToString(),
            ["-Target"] = target, ["-RemoveData"] = alsoRemoveData ? "1" : "0",
            ["-LocalData"] = Settings.LocalDataDir,
            ["-RoamingData"] = Settings.SettingsDir,
        });
    }

    // Shared by every detached helper here (update and uninstall).
    // Handing the script path to cmd.exe as one string breaks on any username
    // containing &, ^ or % — which these folders can, since they are per-user.
    static bool RunDetached(string script, Dictionary<string, string> args) {
        try {
            // UseShellExecute must be false for ArgumentList to be used; each entry is quoted on
            // its own, which keeps paths with spaces or shell characters intact.
            var psi = new ProcessStartInfo {
                FileName = "powershell.exe",
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-WindowStyle");
            psi.ArgumentList.Add("Hidden");
            // Temp as working directory keeps the helper from holding the install folder it is
            // about to rename or delete.
            psi.WorkingDirectory = Path.GetTempPath();
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(script);
            foreach (var (k, v) in args) {
                psi.ArgumentList.Add(k);
                psi.ArgumentList.Add(v);
            }
            // True only means PowerShell launched; the script reports its own outcome through the
            // log and the failure note.
            return Process.Start(psi) != null;
        } catch (Exception e) {
            ControlServer.LogLine("[app-update] helper would not start: " + e.Message);
            return false;
        }
    }

    // The folder is renamed first, not removed, so the old install gets out of the
    // way before the new one moves in. Only then does the old tree get a
    // best-effort delete — by that point nothing lives at the real path.
    static string SwapScript() =>
@"param([int]$AppPid, [string]$Target, [string]$Staged, [string]$Backup, [string]$Work,
      [string]$Exe, [string]$Log, [string]$FailMark)
# Written by AppUpdater. Waits for Bratania to exit, puts the downloaded build in
# place of the running one, starts it, and cleans up after itself.
function Note($m) { try { Add-Content -LiteralPath $Log -Value ((Get-Date -Format o) + "" [app-update] "" + $m) -Encoding utf8 } catch {} }
function Fail($m) {
  Note $m
  # the app is already gone, so leave it a note to show on its next launch
  try { Set-Content -LiteralPath $FailMark -Value $m -Encoding utf8 } catch {}
}
# A folder cannot be renamed while a process has it as its working directory or
# holds a handle inside it, and a web-view child process on its way out can do
# that for a moment — so each move gets a few attempts before giving up.
function Move-WithRetry($from, $to, $tries = 12) {
  for ($i = 1; $i -le $tries; $i++) {
    try { Move-Item -LiteralPath $from -Destination $to -ErrorAction Stop; return }
    catch { if ($i -eq $tries) { throw }; Start-Sleep -Milliseconds 500 }
  }
}
try {
  for ($i = 0; $i -lt 120; $i++) {
    if (-not (Get-Process -Id $AppPid -ErrorAction SilentlyContinue)) { break }
    Start-Sleep -Milliseconds 500
  }
  Start-Sleep -Milliseconds 800    # let the file handles go
  if (Test-Path -LiteralPath $Backup) { Remove-Item -LiteralPath $Backup -Recurse -Force -ErrorAction SilentlyContinue }
  Move-WithRetry $Target $Backup
  try {
    Move-WithRetry $Staged $Target
  } catch {
    Move-Item -LiteralPath $Backup -Destination $Target -Force -ErrorAction SilentlyContinue   # put the old one back
    Fail (""could not put the new build in place, kept the old one: "" + $_.Exception.Message)
    Start-Process -FilePath $Exe -WorkingDirectory $Target
    exit 1
  }
  Remove-Item -LiteralPath $Backup -Recurse -Force -ErrorAction SilentlyContinue
  Note ""swapped in the new build""
  Remove-Item -LiteralPath $FailMark -Force -ErrorAction SilentlyContinue
  Start-Process -FilePath $Exe -WorkingDirectory $Target
} catch {
  Fail (""the update could not be installed: "" + $_.Exception.Message)
  if ((Test-Path -LiteralPath $Backup) -and -not (Test-Path -LiteralPath $Target)) {
    Move-Item -LiteralPath $Backup -Destination $Target -Force -ErrorAction SilentlyContinue
  }
  if (Test-Path -LiteralPath $Exe) { Start-Process -FilePath $Exe -WorkingDirectory $Target }
} finally {
  Start-Sleep -Milliseconds 200
  if ($Work) { Remove-Item -LiteralPath $Work -Recurse -Force -ErrorAction SilentlyContinue }
  Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
}";

    /// <summary>
    /// Waits up to about 60 seconds for the app, force-stops any process with the agent name, then
    /// removes shortcuts, the registry entry, optional data folders and the install folder. Every
    /// error is suppressed and the script deletes itself at the end.
    /// </summary>
    static string UninstallScript() =>
@"param([int]$AppPid, [string]$Target, [string]$RemoveData, [string]$LocalData, [string]$RoamingData)
# Written by AppUpdater.StartUninstall. Waits for Bratania to exit, then removes the
# app folder, its shortcuts and its Add/Remove Programs entry.
try {
  for ($i = 0; $i -lt 120; $i++) {
    if (-not (Get-Process -Id $AppPid -ErrorAction SilentlyContinue)) { break }
    Start-Sleep -Milliseconds 500
  }
  Get-Process -Name bratania-agent -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
  Start-Sleep -Milliseconds 800
  Remove-Item -LiteralPath ""$env:APPDATA\Microsoft\Windows\Start Menu\Programs\Bratania Agent.lnk"" -Force -ErrorAction SilentlyContinue
  Remove-Item -LiteralPath ""$env:USERPROFILE\Desktop\Bratania Agent.lnk"" -Force -ErrorAction SilentlyContinue
  Remove-Item -LiteralPath 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\BrataniaAgent' -Recurse -Force -ErrorAction SilentlyContinue
  if ($RemoveData -eq '1') {
    Remove-Item -LiteralPath $LocalData -Recurse -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $RoamingData -Recurse -Force -ErrorAction SilentlyContinue
  }
  Remove-Item -LiteralPath $Target -Recurse -Force -ErrorAction SilentlyContinue
} catch {
} finally {
  Start-Sleep -Milliseconds 200
  Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
}";

    /// <summary>
    /// Idle maps to an empty string so the label can be blank; Available with version 2.0 reads
    /// "Update to 2.0 — Install".
    /// </summary>
    public static string Describe(Phase p) => p.Stage switch {
        Stage.Idle => "",
        Stage.Checking => "Checking for updates…",
        Stage.Available => "Update to " + p.Text + " — Install",
        Stage.Downloading => "Downloading " + p.Percent + "%…",
        Stage.Installing => "Installing…",
        Stage.Restarting => "Restarting…",
        Stage.Failed => "Update failed: " + p.Text,
        Stage.UpToDate => "Up to date (" + Settings.AppVersion + ")",
        _ => ""
    };
} }
