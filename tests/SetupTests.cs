/*
 * Runs the setup program as a separate mono process, each time on a copy of AlleVel.exe into which
 * SetupWith has embedded a fresh payload.zip resource with Mono.Cecil. Run passes each argument
 * quoted, a scratch HOME and redirected stderr, and returns the exit code. Tests then inspect the
 * target folder, the registry files under HOME, or a running app. The exit codes seen are 0 for an
 * install, 1 for a refused payload or folder, and 2 with no payload. Two tests call setup code
 * in-process through the extern alias: DetectExisting directly and private ArgValue by reflection.
 */
extern alias setup;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using Mono.Cecil;
using SetupProgram = setup::ZalvoTec.Program;

namespace Tests;

/// <summary>The setup program: silent installs run as the user runs them, each with its own payload and home.</summary>
public class SetupTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>A copy of the built setup program carrying the given zip entries as payload.zip.</summary>
    static string SetupWith(string dir, params (string Name, byte[] Data)[] entries)
    {
        var zip = new MemoryStream();
        // The archive is opened with leaveOpen, so disposing it writes the zip's central directory
        // while the MemoryStream stays usable for ToArray.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = archive.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        var exe = Path.Combine(dir, "AlleVel.exe");
        // The built AlleVel.exe is read and its copy written into dir with the payload added. The
        // original is left unchanged.
        using var asm = AssemblyDefinition.ReadAssembly(Path.Combine(Bin, "AlleVel.exe"));
        asm.MainModule.Resources.Add(new EmbeddedResource("payload.zip", ManifestResourceAttributes.Public, zip.ToArray()));
        asm.Write(exe);
        return exe;
    }

    static int Run(string exe, string home, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false, RedirectStandardError = true };
        psi.EnvironmentVariables["HOME"] = home;
        using var p = Process.Start(psi)!;
        // Stderr is read to its end before WaitForExit, so a full pipe cannot stall the child
        // while the test waits.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    static string NewDir() { var d = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N")[..8]); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// The built app's bytes are read once and reused by every payload that needs a valid
    /// Bratania.exe.
    /// </summary>
    static readonly byte[] AppExe = File.ReadAllBytes(Path.Combine(Bin, "Bratania.exe"));

    [Fact]
    public void SilentInstallPutsTheAppInTheFolderAndRegistersIt()
    {
        var dir = NewDir();
        var target = Path.Combine(dir, "Bratania Agent");
        // A nested entry checks that subfolders in the payload are recreated under the target.
        var exe = SetupWith(dir, ("Bratania.exe", AppExe), ("agent/readme.txt", new byte[] { 65 }));

        Assert.Equal(0, Run(exe, Path.Combine(dir, "home"), "/silent", "/dir", target));

        Assert.True(File.Exists(Path.Combine(target, "Bratania.exe")));
        Assert.True(File.Exists(Path.Combine(target, "agent", "readme.txt")));
        // Only the target folder and the scratch HOME appear in dir.
        Assert.Equal(new[] { "Bratania Agent", "home" }, Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n));
        // The registry values written by the install are stored as values.xml files under HOME.
        // The one whose path mentions brataniaagent holds the uninstall entry.
        var values = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "home"), "values.xml", SearchOption.AllDirectories)
            .Single(f => f.Contains("brataniaagent", StringComparison.OrdinalIgnoreCase)));
        Assert.Contains("<value name=\"DisplayName\"\ntype=\"string\">Bratania Agent</value>", values);
        Assert.Contains($"type=\"string\">{target}</value>", values);
        // The uninstall command quotes the exe path, which the XML file escapes as &quot;.
        Assert.Contains($"&quot;{Path.Combine(target, "Bratania.exe")}&quot; --uninstall --silent", values);
    }

    /// <summary>The window install as a user runs it: Enter presses Install, and with "Open Bratania
    /// Agent when finished" ticked the installed app starts and the window closes.</summary>
    [Fact]
    public void TheWindowInstallStartsTheAppAndCloses()
    {
        var dir = NewDir();
        var port = UiThread.FreePort();
        // The stand-in agent plays the installed app: once started, it answers on the port of its config.json.
        var entries = Directory.GetFiles(Path.Combine(Bin, "agent"))
            .Select(f => (Path.GetFileName(f).Replace("bratania-agent.exe", "Bratania.exe"), File.ReadAllBytes(f)))
            .Append(("config.json", System.Text.Encoding.UTF8.GetBytes($"{{\"port\":{port}}}"))).ToArray();
        var psi = new ProcessStartInfo("mono", $"\"{SetupWith(dir, entries)}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
        using var setup = Process.Start(psi)!;
        try
        {
            // xdotool waits for a visible window named exactly AlleVel and focuses it. Return then
            // presses Install.
            UiThread.Xdotool("search --sync --onlyvisible --name ^AlleVel$ windowfocus");
            System.Threading.Thread.Sleep(500);
            UiThread.Xdotool("key Return");
            Assert.True(setup.WaitForExit(60_000), "the setup window is still open");
            using var http = new System.Net.Http.HttpClient();
            // /health is polled up to 100 times, 200 ms apart after each failed try.
            Assert.True(Enumerable.Range(0, 100).Any(_ =>
            {
                try { return http.GetAsync($"http://127.0.0.1:{port}/health").Result.IsSuccessStatusCode; }
                catch { System.Threading.Thread.Sleep(200); return false; }
            }), "the installed app did not start");
        }
        finally
        {
            try { setup.Kill(); } catch { }
            // pkill -f ends any process whose command line mentions this temp folder, including
            // the app started from it.
            Process.Start(new ProcessStartInfo("pkill", $"-f \"{dir}\"") { UseShellExecute = false })!.WaitForExit();
        }
    }

    [Fact]
    public void AnEntryOutsideTheFolderIsRefusedBeforeAnythingIsWritten()
    {
        var dir = NewDir();
        // The "../escaped.txt" entry points outside the target, so the run exits with 1 and writes
        // neither the escaped file nor any app folder.
        var exe = SetupWith(dir, ("../escaped.txt", new byte[] { 1 }), ("Bratania.exe", AppExe));
        Assert.Equal(1, Run(exe, Path.Combine(dir, "home"), "--silent", "--dir", Path.Combine(dir, "app")));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
        Assert.DoesNotContain(Directory.GetDirectories(dir), d => Path.GetFileName(d).StartsWith("app"));
    }

    [Fact]
    public void AZipWithOneTopFolderInstalls()
    {
        var dir = NewDir();
        // A payload whose entries all sit under one top folder is installed with that folder
        // stripped. /S also counts as silent.
        var exe = SetupWith(dir, ("Bratania Agent/Bratania.exe", AppExe));
        Assert.Equal(0, Run(exe, Path.Combine(dir, "home"), "/S", "/dir", Path.Combine(dir, "app")));
        Assert.True(File.Exists(Path.Combine(dir, "app", "Bratania.exe")));
    }

    [Fact]
    public void APayloadWithoutTheAppIsRefusedAndThePreviousInstallStays()
    {
        var dir = NewDir();
        var target = Path.Combine(dir, "app");
        Assert.Equal(0, Run(SetupWith(NewDir(), ("Bratania.exe", AppExe)), Path.Combine(dir, "home"), "/silent", "/dir", target));
        // The second payload lacks Bratania.exe, so it is refused with 1, and the first install's
        // files stay as they were.
        Assert.Equal(1, Run(SetupWith(NewDir(), ("Other.exe", AppExe)), Path.Combine(dir, "home"), "/silent", "/dir", target));
        Assert.True(File.Exists(Path.Combine(target, "Bratania.exe")));
        Assert.False(File.Exists(Path.Combine(target, "Other.exe")));
    }

    [Fact]
    public void AFolderWithOtherFilesIsRefusedAndKept()
    {
        var dir = NewDir();
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
        // The target already holds an unrelated file, so the install is refused and the file is
        // kept.
        Assert.Equal(1, Run(SetupWith(NewDir(), ("Bratania.exe", AppExe)), Path.Combine(dir, "home"), "/silent", "/dir", dir));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "notes.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "Bratania.exe")));
    }

    [Fact]
    public void WithoutAPayloadTheSilentRunExitsWithTwo()
    {
        var dir = NewDir();
        // The built AlleVel.exe carries no payload, so the silent run exits with 2 and creates no
        // folder.
        Assert.Equal(2, Run(Path.Combine(Bin, "AlleVel.exe"), Path.Combine(dir, "home"), "/silent", "/dir", Path.Combine(dir, "app")));
        Assert.False(Directory.Exists(Path.Combine(dir, "app")));
    }

    [Fact]
    public void DetectExistingTrimsTheFourthVersionPart()
    {
        var dir = NewDir();
        File.WriteAllBytes(Path.Combine(dir, "Bratania.exe"), AppExe);
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrataniaAgent";
        // InstallLocation is stored with a trailing separator. DetectExisting returns it without
        // one, together with the app's version cut to three parts.
        using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("InstallLocation", dir + Path.DirectorySeparatorChar);
        try
        {
            var v = typeof(EvviRio.Settings).Assembly.GetName().Version!;
            Assert.Equal((dir, $"{v.Major}.{v.Minor}.{v.Build}"), SetupProgram.DetectExisting());
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }

    [Theory]
    [InlineData(new[] { "AlleVel.exe", "/dir", "C:\\x" }, "C:\\x")]
    [InlineData(new[] { "AlleVel.exe", "/silent", "/dir" }, null)]
    public void ArgValueTakesTheNextArgumentAndIgnoresAFlagGivenLast(string[] args, string? expected)
    {
        // ArgValue is private and static, so it is called by reflection. A "/dir" given as the
        // last argument has nothing after it and yields null.
        var argValue = typeof(SetupProgram).GetMethod("ArgValue", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(expected, argValue.Invoke(null, new object[] { args, "/dir" }));
    }
}
