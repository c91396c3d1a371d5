/*
 * Exercises host integration. TerminalCommand writes a launcher file and adds its folder to a Path
 * value in a scratch HKCU key, and TerminalCommand.Contains matches folders inside a Path string.
 * AppUpdater checks, installs and describes its phases against a small local file server. Each
 * test gets its own temp folder from TempDir. The updater test uses the shared AppUpdater.Shared
 * and the static Settings.UpdateBase, so it changes process-wide state.
 */
using System.IO;
using System.Net;
using System.Threading;
using EvviRio;
using Microsoft.Win32;
using Phase = EvviRio.AppUpdater.Phase;

namespace Tests;

public class HostTests
{
    static string TempDir()
    {
        // A new GUID per call keeps each test's files apart from every other run.
        var dir = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void TerminalCommandInstallsLauncherAndUserPath()
    {
        var root = TempDir();
        var binary = Path.Combine(root, "agent", "bratania-agent.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        File.WriteAllText(binary, "");
        // A fresh key under HKCU stands in for the user's environment key, so the real Path is
        // untouched. Its Path starts out as "/opt/tools".
        var keyName = @"Software\BrataniaTests\" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            key.SetValue("Path", "/opt/tools", RegistryValueKind.String);
        var command = new TerminalCommand(Path.Combine(root, "bin"), binary, Path.Combine(root, "data"), keyName);

        var first = command.Install();
        // The first install reports Ready and Managed, and its Changed list names the launcher
        // file and the registry value.
        Assert.True(first.Ready && first.Managed, string.Join("; ", first.Issues));
        Assert.Equal(new[] { command.CommandPath, @"HKCU\" + keyName + " Path" }, first.Changed);
        var launcher = File.ReadAllText(command.CommandPath);
        Assert.Equal(command.Launcher, launcher);
        Assert.Contains("set \"BRATANIA_BINARY=" + binary + "\"", launcher);
        using (var key = Registry.CurrentUser.OpenSubKey(keyName)!)
        {
            // The command folder is put before the existing entry with a ";" between them, and the
            // value keeps the plain string kind.
            Assert.Equal(command.CommandDirectory + ";/opt/tools", key.GetValue("Path"));
            Assert.Equal(RegistryValueKind.String, key.GetValueKind("Path"));
        }

        // A second install finds everything in place and changes nothing.
        var second = command.Install();
        Assert.True(second.Ready);
        Assert.Empty(second.Changed);

        // Someone else's command at the same place is kept, and said so.
        var foreign = new TerminalCommand(Path.Combine(root, "other"), binary, root, keyName);
        Directory.CreateDirectory(foreign.CommandDirectory);
        File.WriteAllText(foreign.CommandPath, "@echo off\r\necho mine\r\n");
        var third = foreign.Install();
        Assert.False(third.Managed);
        Assert.Contains("An existing command was kept at " + foreign.CommandPath + ".", third.Issues);
        Assert.Equal("@echo off\r\necho mine\r\n", File.ReadAllText(foreign.CommandPath));
        Registry.CurrentUser.DeleteSubKeyTree(keyName);
    }

    [Theory]
    [InlineData("/opt/tools;/home/u/bin", "/home/u/bin", true)]
    [InlineData("/opt/tools; \"/HOME/U/BIN\" ;", "/home/u/bin", true)]    // quotes, spaces and case
    [InlineData("/home/u/x/../bin", "/home/u/bin", true)]                 // compared as full paths
    [InlineData("%BRATANIA_TEST_ROOT%/bin", "/home/u/bin", true)]         // variables expanded
    [InlineData("/home/u/bin2;/home/u", "/home/u/bin", false)]
    [InlineData(";;", "/home/u/bin", false)]
    public void TerminalCommandContains(string pathValue, string directory, bool expected)
    {
        // The variable is set for the whole process, so the %BRATANIA_TEST_ROOT% case expands to
        // /home/u.
        Environment.SetEnvironmentVariable("BRATANIA_TEST_ROOT", "/home/u");
        Assert.Equal(expected, TerminalCommand.Contains(pathValue, directory));
    }

    [Fact]
    public void UpdateCheckOffersNewerRefusesDamagedAndReportsUpToDate()
    {
        var site = TempDir();
        using var server = new HttpListener();
        // The port is picked at random between 20000 and 40000.
        var port = new Random().Next(20000, 40000);
        var baseUrl = "http://127.0.0.1:" + port;
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        // The background thread serves files from site by URL path and answers 404 for any missing
        // file. The catch swallows the exceptions that GetContext throws once the listener stops.
        new Thread(() =>
        {
            while (server.IsListening)
            {
                try
                {
                    var c = server.GetContext();
                    var file = Path.Combine(site, c.Request.Url!.AbsolutePath.TrimStart('/'));
                    c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file)) { var bytes = File.ReadAllBytes(file); c.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                    c.Response.Close();
                }
                catch { }
            }
        }) { IsBackground = true }.Start();

        UiThread.Run(() => { });
        // UpdateBase ends in "/", so the manifest's relative "app.zip" resolves to baseUrl +
        // "/app.zip".
        Settings.UpdateBase = baseUrl + "/";
        var updater = AppUpdater.Shared;
        // The manifest names app.zip and a sha256 value. The app.zip written next does not hash to
        // that value, so installing it must fail the checksum.
        void Manifest(string version) => File.WriteAllText(Path.Combine(site, "evvirio-manifest.json"),
            "{\"version\":\"" + version + "\",\"zip\":\"app.zip\",\"sha256\":\"" + new string('0', 64) + "\"}");
        File.WriteAllText(Path.Combine(site, "app.zip"), "not the archive the manifest describes");

        // Version 99.0.0 is newer than the app, so a forced check offers it.
        Manifest("99.0.0");
        UiThread.Run(() => updater.Check(true));
        UiThread.WaitFor(() => updater.CurrentPhase == Phase.Available("99.0.0"), what: "the update offer, at " + AppUpdater.Describe(updater.CurrentPhase));
        Assert.Equal(baseUrl + "/app.zip", updater.Current!.Zip);

        UiThread.Run(() => updater.Install());
        UiThread.WaitFor(() => updater.CurrentPhase.Stage == AppUpdater.Stage.Failed, what: "the checksum refusal");
        Assert.Equal(Phase.Failed("the download is damaged (checksum mismatch)"), updater.CurrentPhase);

        // A manifest with the app's own version yields UpToDate and clears Current.
        Manifest(Settings.AppVersion);
        UiThread.Run(() => updater.Check(true));
        UiThread.WaitFor(() => updater.CurrentPhase == Phase.UpToDate, what: "up to date, at " + AppUpdater.Describe(updater.CurrentPhase));
        Assert.Null(updater.Current);
        server.Stop();
    }

    [Theory]
    [InlineData(AppUpdater.Stage.Idle, null, 0, "")]
    [InlineData(AppUpdater.Stage.Checking, null, 0, "Checking for updates…")]
    [InlineData(AppUpdater.Stage.Available, "2.1.0", 0, "Update to 2.1.0 — Install")]
    [InlineData(AppUpdater.Stage.Downloading, null, 42, "Downloading 42%…")]
    [InlineData(AppUpdater.Stage.Installing, null, 0, "Installing…")]
    [InlineData(AppUpdater.Stage.Restarting, null, 0, "Restarting…")]
    [InlineData(AppUpdater.Stage.Failed, "disk full", 0, "Update failed: disk full")]
    [InlineData(AppUpdater.Stage.UpToDate, null, 0, "Up to date ({0})")]
    public void UpdaterDescribesEachStage(AppUpdater.Stage stage, string? text, int percent, string expected)
    {
        // Idle has no case of its own and falls to the default branch.
        var phase = stage switch
        {
            AppUpdater.Stage.Checking => Phase.Checking,
            AppUpdater.Stage.Available => Phase.Available(text!),
            AppUpdater.Stage.Downloading => Phase.Downloading(percent),
            AppUpdater.Stage.Installing => Phase.Installing,
            AppUpdater.Stage.Restarting => Phase.Restarting,
            AppUpdater.Stage.Failed => Phase.Failed(text!),
            AppUpdater.Stage.UpToDate => Phase.UpToDate,
            _ => Phase.Idle,
        };
        // The UpToDate text holds a placeholder that is filled with the running app's version.
        Assert.Equal(string.Format(expected, Settings.AppVersion), AppUpdater.Describe(phase));
    }

    [Fact]
    public void PhasesAreEqualOnlyWithTheSameStageTextAndPercent()
    {
        // Phases compare by value: stage, text and percent must all match, and equal phases hash
        // alike.
        Assert.True(Phase.Downloading(7) == Phase.Downloading(7));
        Assert.Equal(Phase.Downloading(7).GetHashCode(), Phase.Downloading(7).GetHashCode());
        Assert.True(Phase.Downloading(7) != Phase.Downloading(8));
        Assert.True(Phase.Failed("a") != Phase.Failed("b"));
        Assert.False(Phase.Available("2.0.0").Equals((object)Phase.Failed("2.0.0")));
        Assert.NotEqual(Phase.Idle, Phase.UpToDate);
    }
}
