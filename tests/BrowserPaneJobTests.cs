/*
 * Runs the browser pane in a real, shown window and checks it against pages that a local
 * HttpListener serves on a free loopback port. The constructor starts that listener, leaves Serve
 * running in the background, and builds the form and pane on the UI thread through UiThread.Run.
 * Dispose closes the window, then stops the listener, which ends Serve's loop. One test drives a
 * tab over ControlServer's HTTP API, and the other types addresses into the pane's own bar as a
 * user would. Serve answers "/done" with an echo of the q query value and any other path with the
 * form page.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using EvviRio;

namespace Tests;

/// <summary>The browser pane's jobs in a real window: the control API and the user's own browsing,
/// on pages served here on 127.0.0.1.</summary>
public sealed class BrowserPaneJobTests : IDisposable
{
    readonly HttpListener _site = new();
    readonly string _base;
    readonly Form _window;
    readonly BrowserPaneController _pane;

    public BrowserPaneJobTests()
    {
        // HttpListener prefixes must end in a slash, and tests append paths such as "done?q=typed"
        // straight onto this base.
        _base = $"http://127.0.0.1:{UiThread.FreePort()}/";
        _site.Prefixes.Add(_base);
        _site.Start();
        // The returned task is discarded, so Serve runs unobserved until the listener stops.
        _ = Task.Run(Serve);
        (_window, _pane) = UiThread.Run(() =>
        {
            // WinForms controls belong to the thread that creates them, so the pane and form are
            // created inside UiThread.Run, and every later touch of them goes through UiThread as
            // well.
            var pane = new BrowserPaneController();
            var form = new Form { ClientSize = new Size(1000, 700) };
            form.Controls.Add(pane);
            form.Show();
            return (form, pane);
        });
    }

    public void Dispose()
    {
        // The window is closed on the UI thread that owns it, before the listener is stopped.
        UiThread.Run(() => _window.Close());
        _site.Stop();
    }

    async Task Serve()
    {
        while (_site.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once Stop has been called, and returning here is how the loop
            // ends.
            try { c = await _site.GetContextAsync(); } catch { return; }
            var q = c.Request.QueryString["q"];
            // The form page has a zero body margin and a 120-pixel red band first, so the
            // screenshot check can sample y = 20 and land inside the band. It also holds a button
            // whose text is Press and two forms whose fields have the placeholders Query and Note,
            // which the control API reports as element names.
            var html = c.Request.Url.AbsolutePath == "/done"
                ? $"<html><head><title>Done</title></head><body><p>Got {WebUtility.HtmlEncode(q)}</p></body></html>"
                : "<html><head><title>Form page</title></head><body style='margin:0'>" +
                  "<div style='background:#e00000;height:120px'></div><h1>Hello pane</h1>" +
                  "<button onclick=\"document.getElementById('out').textContent='clicked'\">Press</button><p id='out'></p>" +
                  "<form action='/done'><input name='q' placeholder='Query'></form>" +
                  "<form action='/done'><textarea name='q' placeholder='Note'></textarea></form></body></html>";
            var bytes = Encoding.UTF8.GetBytes(html);
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response sends it. Without this call the client would keep waiting.
            c.Response.Close();
        }
    }

    /// <summary>
    /// Sends one control API request as conversation "c1", matching ShowConversation("c1") in the
    /// test, and blocks on the results. The body is parsed before the status is asserted, so a
    /// failure message carries the server's JSON error. It expects every response to be a JSON
    /// object.
    /// </summary>
    static Dictionary<string, object> Send(HttpClient http, HttpMethod method, string path, string? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Bratania-Conversation", "c1");
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var response = http.SendAsync(request).Result;
        var obj = Json.ParseObject(response.Content.ReadAsStringAsync().Result);
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {Json.Serialize(obj)}");
        return obj;
    }

    [Fact]
    public void AnAgentDrivesAPageThroughTheControlApi()
    {
        var port = UiThread.FreePort();
        var server = new ControlServer((ushort)port, _pane);
        server.Start();
        UiThread.Run(() => _pane.ShowConversation("c1"));   // the agent view is on the caller's conversation
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(90) };
            // Opening a session on the form page returns the new tab's session_id together with ok
            // and the loaded page's title.
            var opened = Send(http, HttpMethod.Post, "/session", $"{{\"url\":\"{_base}\"}}");
            var id = (string)opened["session_id"];
            Assert.Equal(true, opened["ok"]);
            Assert.Equal("Form page", opened["title"]);
            // Read lists the page's elements, each with a name (the button text or the field
            // placeholder) and a ref that later click and type calls send back.
            var elements = ((List<object>)Send(http, HttpMethod.Get, $"/session/{id}/read")["elements"]).Cast<Dictionary<string, object>>().ToList();
            var button = elements.First(e => (string)e["name"] == "Press");
            var input = elements.First(e => (string)e["name"] == "Query");
            Send(http, HttpMethod.Post, $"/session/{id}/click", $"{{\"ref\":\"{button["ref"]}\"}}");
            Assert.Contains("clicked", (string)Send(http, HttpMethod.Get, $"/session/{id}/text")["text"]);
            // Enter in a text area is a line break: its form is not sent.
            var note = elements.First(e => (string)e["name"] == "Note");
            Send(http, HttpMethod.Post, $"/session/{id}/type", $"{{\"ref\":\"{note["ref"]}\",\"text\":\"line\"}}");
            Assert.Equal(_base, (string)Send(http, HttpMethod.Post, $"/session/{id}/key", "{\"key\":\"Enter\"}")["url"]);
            // With submit true, typing into the single-line input sends its form as a GET to
            // /done, so the tab lands on /done?q=pane and the page echoes "Got pane".
            var typed = Send(http, HttpMethod.Post, $"/session/{id}/type", $"{{\"ref\":\"{input["ref"]}\",\"text\":\"pane\",\"submit\":true}}");
            Assert.EndsWith("/done?q=pane", (string)typed["url"]);
            Assert.Contains("Got pane", (string)Send(http, HttpMethod.Get, $"/session/{id}/text")["text"]);
            Assert.Contains("<p>Got pane</p>", (string)Send(http, HttpMethod.Post, $"/session/{id}/html", "{}")["html"]);
            // The JSON parser returns numbers as objects, so the result is converted to double
            // before it is compared with 3.
            Assert.Equal(3.0, Convert.ToDouble(Send(http, HttpMethod.Post, $"/session/{id}/eval", "{\"js\":\"1+2\"}")["result"]));
            // Going back returns to the form page, so the screenshot shows the red band rather
            // than the Done page.
            Send(http, HttpMethod.Post, $"/session/{id}/back");
            var shot = Send(http, HttpMethod.Get, $"/session/{id}/screenshot");
            using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)shot["screenshot_base64"]))))
            {
                // The pixel is taken from the middle of the width at y = 20, inside the 120-pixel
                // band.
                var top = image.GetPixel(image.Width / 2, 20);
                Assert.True(top.R > 200 && top.G < 60 && top.B < 60, $"the page's red band, not {top}");
            }
            var sessions = (List<object>)Send(http, HttpMethod.Get, "/sessions")["sessions"];
            // Exactly one session exists here, the one opened above. After DELETE the list is
            // empty.
            Assert.Equal(id, ((Dictionary<string, object>)Assert.Single(sessions))["session_id"]);
            Send(http, HttpMethod.Delete, $"/session/{id}");
            Assert.Empty((List<object>)Send(http, HttpMethod.Get, "/sessions")["sessions"]);
        }
        finally { server.Stop(); }
    }

    /// <summary>
    /// Lists every descendant control depth first, each parent before its own children. The pane's
    /// nested address bar, buttons and find bar are found through this.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>Types into the pane's address bar and presses Enter.</summary>
    void Go(string url) => UiThread.Run(() =>
    {
        // The address bar is taken to be the only TextBox outside the FindBar. Single throws if
        // there are none or several.
        var address = All(_pane).OfType<TextBox>().Single(t => t.Parent is not FindBar);
        address.Text = url;
        // OnKeyDown is protected, so reflection calls it on the address bar to act as an Enter
        // press without real keyboard input. This runs the control's key handling as a key event
        // would.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(address, new object[] { new KeyEventArgs(Keys.Enter) });
    });

    [Fact]
    public void TheUserBrowsesInATabOfTheirOwn()
    {
        // The pane starts with no tabs here. WaitFor polls for up to 60 seconds and uses the last
        // argument in its failure message.
        Go(_base);   // into the empty pane: a tab opens on the typed address
        UiThread.WaitFor(() => _pane.Tabs.Single().Title == "Form page" && All(_pane).OfType<TextBox>().Any(t => t.Text == _base), 60, "the first page");
        Go(_base + "done?q=typed");
        UiThread.WaitFor(() => _pane.Tabs.Single().Title == "Done", 60, "the typed address");
        // Selected to type over (Ctrl+L), the bar keeps its selection while a page loads.
        UiThread.Run(() => { _pane.FocusAddressBar(); All(_pane).OfType<Button>().First(b => b.Text == "←").PerformClick(); });
        UiThread.WaitFor(() => _pane.Tabs.Single().Url == _base, 60, "the way back");
        // The focused TextBox still holds the Done address as its selected text after going back,
        // so typing would replace it.
        Assert.Equal(_base + "done?q=typed", UiThread.Run(() => All(_pane).OfType<TextBox>().Single(t => t.Focused).SelectedText));
        UiThread.Run(() => _pane.CloseCurrentTab());
        // Closing the only tab leaves Tabs empty.
        Assert.Empty(UiThread.Run(() => _pane.Tabs));
    }
}
