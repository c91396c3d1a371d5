using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace ZalvoTec;

/// <summary>
/// A normal Windows installer with no dependencies at all — the app inside is already
/// a standalone .NET program, so this wizard is only the head that puts it on disk and
/// registers it. Nothing needs the network.
/// </summary>
static class Program
{
    const string AppName = "Bratania Agent";
    const string ExeName = "Bratania.exe";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrataniaAgent";

    static string DefaultTarget =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Three parts, so it matches the trimmed file version that DetectExisting reports and
            // the form compares.
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    [STAThread]
    static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);

        var args = Environment.GetCommandLineArgs();
        // The flags must match exactly, including case.
        var silent = args.Any(a => a is "/silent" or "--silent" or "/S");
        // "/dir" takes priority over "--dir". Either one must be followed by the folder as the
        // next argument.
        var target = ArgValue(args, "/dir") ?? ArgValue(args, "--dir") ?? DefaultTarget;

        if (!HasPayload())
        {
            var msg = "This setup program was built without the app inside it.\r\n\r\nBuild it with: scripts\\make-installer.ps1";
            // Silent exit codes: 2 when there is no payload, 1 when the install fails, 0 on
            // success.
            if (silent) { Console.Error.WriteLine(msg); Environment.ExitCode = 2; }
            else System.Windows.Forms.MessageBox.Show(msg, "AlleVel",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }

        if (silent)
        {
            try { Install(target, false, _ => { }, _ => { }); Environment.ExitCode = 0; }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Environment.ExitCode = 1; }
            return;
        }
        System.Windows.Forms.Application.Run(new SetupForm(target));
    }

    static string? ArgValue(string[] args, string name)
    {
        // The loop stops one argument short, so a flag given last with no value after it returns
        // null.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    internal static bool HasPayload()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        return s != null;
    }

    /// Unpack into a sibling folder, swap it in, and only then retire the old one — so a
    /// failure part-way through leaves the previous version launchable instead of a folder
    /// that half-exists.
    internal static void Install(string target, bool desktopShortcut, Action<int> progress, Action<string> status)
    {
        // Trimming the trailing separator keeps the ".old" and ".new-" names below as siblings of
        // the install folder rather than children inside it.
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var parent = Path.GetDirectoryName(target) ?? throw new InvalidOperationException("bad install folder: " + target);
        // The folder is moved aside and deleted below, so only an earlier install or an empty
        // folder may be the target; another folder's files are not the installer's to remove.
        if (Directory.Exists(target) && !File.Exists(Path.Combine(target, ExeName)) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new InvalidOperationException("the folder already holds other files; pick an empty folder or a new one: " + target);

        status("Closing a running copy…");
        CloseRunningApp();

        status("Preparing…");
        Directory.CreateDirectory(parent);
        // A random 8-hex-digit suffix keeps this run's staging folder from colliding with one left
        // by an earlier run that was killed part-way.
        var staging = target + ".new-" + Guid.NewGuid().ToString("N")[..8];
        var retired = target + ".old";

        try
        {
            status("Unpacking…");
            Extract(staging, progress);

            // The archive holds the app's files at its top.
            var source = staging;
            // Falls back to the first subfolder that holds the exe, so an archive zipped with its
            // top folder still installs. If none does, the check below rejects it.
            if (!Directory.Exists(staging) || !File.Exists(Path.Combine(staging, ExeName)))
            {
                source = Directory.Exists(staging)
                    ? Directory.GetDirectories(staging).FirstOrDefault(d => File.Exists(Path.Combine(d, ExeName))) ?? staging
                    : staging;
            }
            if (!File.Exists(Path.Combine(source, ExeName)))
                throw new InvalidOperationException("the payload has no Bratania.exe inside");

            status("Installing…");
            // Directory.Move fails when the destination already exists, so a leftover ".old" from
            // an earlier run has to go before the current copy can be moved there.
            if (Directory.Exists(retired)) Directory.Delete(retired, recursive: true);
            var hadOld = Directory.Exists(target);
            if (hadOld) Directory.Move(target, retired);
            try { Directory.Move(source, target); }
            catch
            {
                // Puts the previous version back if the new folder could not be moved in, but only
                // when nothing has taken its place, so a partial move is never overwritten.
                if (hadOld && !Directory.Exists(target)) Directory.Move(retired, target);
                throw;
            }
            // A failure here is ignored. The stale folder is harmless, and the next install clears
            // it before its own move.
            if (Directory.Exists(retired)) TryDelete(retired);

            status("Shortcuts…");
            var exe = Path.Combine(target, ExeName);
            CreateShortcut(StartMenuLink, exe, target, AppName, exe);
            if (desktopShortcut) CreateShortcut(DesktopLink, exe, target, AppName, exe);
            else TryDeleteFile(DesktopLink);

            status("Registering…");
            Register(target, exe);

            status("Done.");
            progress(100);
        }
        finally
        {
            // After a normal swap the staging folder has been moved away and this does nothing. If
            // the app came from a subfolder, this removes the empty shell left behind, and after a
            // failure it removes the whole unpacked copy.
            if (Directory.Exists(staging)) TryDelete(staging);
        }
    }

    static void Extract(string into, Action<int> progress)
    {
        Directory.CreateDirectory(into);
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("no payload");
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // Max(1) keeps an empty archive from dividing by zero.
        var total = Math.Max(1, zip.Entries.Count);
        var done = 0;
        var lastPct = -1;
        foreach (var entry in zip.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(into, entry.FullName));
            // Any entry whose full path resolves outside the staging folder stops the install
            // before a single file is written there.
            if (!dest.StartsWith(Path.GetFullPath(into), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("the payload has an entry outside the folder: " + entry.FullName);
            // Entries ending in a slash, or with an empty name, are folders and get no file
            // written.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || entry.Name.Length == 0)
                Directory.CreateDirectory(dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
            done++;
            // Unpacking only ever reports up to 95%, and Install sends 100 once everything is
            // registered. For example, 100 of 200 entries gives 47.
            var pct = done * 95 / total;
            // Reports only when the whole percentage changes, which keeps the form from being
            // flooded with updates.
            if (pct != lastPct) { lastPct = pct; progress(pct); }
        }
    }

    /// Stop a running app before its files are replaced — Windows will not let a running
    /// exe's folder be moved, so this is what lets an update land without the old version
    /// refusing.
    static void CloseRunningApp()
    {
        // Each process first gets a polite close and 10 seconds to exit, then is killed with its
        // child processes. Errors, such as a process that has already gone, are ignored.
        foreach (var p in Process.GetProcessesByName("Bratania"))
        {
            try { p.CloseMainWindow(); if (!p.WaitForExit(10000)) p.Kill(entireProcessTree: true); }
            catch { }
        }
        // Processes under this name are killed at once, with no close request first.
        foreach (var p in Process.GetProcessesByName("bratania-agent"))
        {
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
        }
        // A short pause after the processes exit, before their folder is moved.
        Thread.Sleep(600);
    }

    /// Why Windows refused to list us — reported once the files are in place, so nobody is
    /// told the install failed when it did not.
    internal static string? RegisterError { get; private set; }

    /// One line under HKCU, so it shows in Settings ▸ Installed apps and uninstalling is a
    /// button there. 
    static void Register(string target, string exe)
    {
        RegisterError = null;
        try
        {
            // CreateSubKey also opens an existing key, so a reinstall overwrites the same entry
            // instead of adding a second one.
            using var key = Registry.CurrentUser.CreateSubKey(RegKey, writable: true);
            if (key == null) { RegisterError = "Windows would not create the uninstall key"; return; }
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Bratania");
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", target);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes. When the folder cannot be read, FolderSize gives 0.
            key.SetValue("EstimatedSize", (int)(FolderSize(target) / 1024), RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        catch (Exception e) { RegisterError = e.Message; }
    }

    static long FolderSize(string dir)
    {
        try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    internal static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Windows\Start Menu\Programs", "Bratania Agent.lnk");

    internal static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bratania Agent.lnk");

    /// A shortcut is just a small file the shell understands; COM sets one up in a line,
    /// which a third-party installer writer would have to reimplement.
    static void CreateShortcut(string linkPath, string target, string workDir, string desc, string icon)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return;
            var shell = Activator.CreateInstance(type);
            if (shell == null) return;
            try
            {
                var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object?[] { linkPath });
                if (link == null) return;
                var lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object?[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object?[] { workDir });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object?[] { desc });
                // ",0" selects the first icon stored in the exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object?[] { icon + ",0" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        catch { }
    }

    static void TryDelete(string dir) { try { Directory.Delete(dir, recursive: true); } catch { } }
    static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }

    /// Where this app is installed right now, whatever folder was chosen then — the
    /// registry remembers, which is what lets the next install offer to put a new version
    /// back where the old one was instead of beside it.
    internal static (string? Folder, string? InstalledVersion) DetectExisting()
    {
        string? fromRegistry = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            fromRegistry = key?.GetValue("InstallLocation") as string;
        }
        catch { }
        // The folder recorded in the registry is checked first, then the default one. A folder
        // only counts when the exe is actually inside it.
        foreach (var folder in new[] { fromRegistry, DefaultTarget })
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            var exe = Path.Combine(folder, ExeName);
            if (!File.Exists(exe)) continue;
            string? version = null;
            try { version = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
            if (!string.IsNullOrEmpty(version))
            {
                // Windows stamps a build number on the end ("0.4.75.0"); the work
                // itself goes out as three, and that is what this app reports.
                var parts = version.Split('.');
                if (parts.Length == 4 && parts[3] == "0") version = string.Join('.', parts, 0, 3);
            }
            return (Path.TrimEndingDirectorySeparator(folder), version);
        }
        return (null, null);
    }

    /// Where the installed copy is.
    internal static string? InstalledLocation() => DetectExisting().Folder;

    /// And which version is there — or nothing when this is a fresh install.
    internal static string? InstalledVersion() => DetectExisting().InstalledVersion;

    internal static void Launch(string target)
    {
        try
        {
            // UseShellExecute starts the app as the shell would, and the working folder matches
            // the one the shortcuts set.
            var psi = new ProcessStartInfo(Path.Combine(target, ExeName)) { UseShellExecute = true, WorkingDirectory = target };
            Process.Start(psi);
        }
        catch { }
    }
}
