/*
 * Starts the built app under mono with a scratch HOME and a prepared settings file, drives it with
 * xdotool keystrokes, and watches a local HttpListener for the page it is asked to load. The
 * address bar receives typed text, then Ctrl+A, then more text. A request for "/right" is only
 * possible if Ctrl+A selected "…wrong" so that it was replaced.
 */
using System.Diagnostics;
using System.Net;

namespace Tests;

/// <summary>The main window's Edit menu, in the app as a user runs it.</summary>
public class MainFormTests
{
    /// <summary>Ctrl+A (Edit ▸ Select All) in the browser pane's address bar selects what was typed,
    /// so the next address replaces it.</summary>
    [Fact]
    public void SelectAllActsOnTheAddressBar()
    {
        var home = Path.Combine(Path.GetTempPath(), "edit-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(home, ".config", "Bratania Agent"));
        // The only configured agent points at port 1 on loopback. The control port is a free one.
        File.WriteAllText(Path.Combine(home, ".config", "Bratania Agent", "settings.json"),
            $"{{\"agents\":[{{\"label\":\"offline\",\"url\":\"http://127.0.0.1:1/ui/\"}}],\"activeAgent\":0,\"controlPort\":{UiThread.FreePort()}}}");
        var site = $"http://127.0.0.1:{UiThread.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "Bratania.exe")}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        using var app = Process.Start(psi)!;
        try
        {
            // The wait for a request starts before any keys are sent, so the first page the app
            // asks for is caught.
            var request = listener.GetContextAsync();
            UiThread.Xdotool("search --sync --onlyvisible --name \"^Bratania Agent\" windowfocus");
            // The sleeps give the window time to settle and the address bar time to take focus
            // before typing.
            System.Threading.Thread.Sleep(3000);
            UiThread.Xdotool("key ctrl+l");
            System.Threading.Thread.Sleep(1000);
            UiThread.Xdotool($"type --delay 20 {site}wrong");
            UiThread.Xdotool("key ctrl+a");
            UiThread.Xdotool($"type --delay 20 {site}right");
            UiThread.Xdotool("key Return");
            Assert.True(request.Wait(60_000), "no page was asked for");
            // The raw path must be exactly "/right". Leftover text from the first address would
            // show up here.
            Assert.Equal("/right", request.Result.Request.RawUrl);
        }
        finally { app.Kill(); }
    }
}
