/*
 * Checks ControlServer's refusals and routes without a socket. ParseHead is fed raw request heads,
 * and Call drives Perform directly, catching its answer through a callback. Tabs come from a
 * BrowserPaneController built on the UI thread, each owned by a conversation id, and the caller's
 * id goes in the x-bratania-conversation header. The tab-limit test changes the static
 * Settings.MaxAgentTabs and restores it afterwards.
 */
using EvviRio;

namespace Tests;

/// <summary>The control API's refusals and routes, through ControlServer and the browser pane.</summary>
public class ControlServerTests
{
    /// <summary>
    /// The first case's Host header carries this port. A non-loopback host is refused even on this
    /// same port.
    /// </summary>
    const int Port = 18777;

    [Theory]
    [InlineData("GET /health HTTP/1.1\r\nHost: 127.0.0.1:18777", 0)]
    [InlineData("GET /health HTTP/1.1\r\nHost: [::1]", 0)]
    [InlineData("GET /health HTTP/1.1\r\nHost: 127.0.0.1\r\nOrigin: https://evil.test", 403)]
    [InlineData("GET /health HTTP/1.1\r\nSec-Fetch-Mode: no-cors", 403)]
    [InlineData("GET /health HTTP/1.1\r\nHost: evil.test:18777", 403)]
    [InlineData("GET health HTTP/1.1", 400)]
    [InlineData("GET //health HTTP/1.1", 400)]
    [InlineData("GET /health HTTP/2", 400)]
    [InlineData("GET /health HTTP/1.1\r\n folded: x", 400)]
    [InlineData("GET /health HTTP/1.1\r\nHost: a\r\nhost: b", 400)]
    [InlineData("POST /session HTTP/1.1\r\nTransfer-Encoding: chunked", 400)]
    [InlineData("POST /session HTTP/1.1\r\nContent-Length: -1", 400)]
    [InlineData("POST /session HTTP/1.1\r\nContent-Length: 8388609", 413)]
    public void ParseHeadRefusesBrowsersAndBadRequests(string head, int status)
    {
        // Status 0 means the head was accepted and parsed. Browser signals such as an Origin or
        // Sec-Fetch-Mode header give 403, and only a 403 comes with an AuditReason. Malformed
        // heads give 400, and an oversized Content-Length gives 413.
        var parsed = ControlServer.ParseHead(head, Port);
        Assert.Equal(status, parsed.Status);
        Assert.Equal(status == 0, parsed.Head != null);
        Assert.Equal(status == 403, parsed.AuditReason != null);
    }

    /// <summary>
    /// Perform answers through the callback, and TrySetResult keeps only the first answer. The
    /// request body is always empty. With no caller, no conversation header is sent at all.
    /// </summary>
    internal static (int Status, Dictionary<string, object> Body) Call(ControlServer server, string method, string path, string? caller = null)
    {
        var done = new TaskCompletionSource<(int, object)>();
        var headers = caller == null ? null : new Dictionary<string, string> { ["x-bratania-conversation"] = caller };
        server.Perform(method, path, Array.Empty<byte>(), headers, (s, o) => done.TrySetResult((s, o)));
        // Up to 30 seconds are allowed for an answer before the test fails.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), $"{method} {path} got no answer");
        return (done.Task.Result.Item1, (Dictionary<string, object>)done.Task.Result.Item2);
    }

    [Fact]
    public void RoutesRefuseWrongMethodsUnknownTabsAndOtherConversationsTabs()
    {
        var pane = UiThread.Run(() => new BrowserPaneController());
        var server = new ControlServer(Port, pane);
        // The tab is owned by conversation c1, named "One", and is neither activated nor shown in
        // the pane.
        var tab = UiThread.Run(() => pane.CreateTab(null, null, new TabOwner("c1", "One"), activate: false, revealPane: false));
        Assert.Equal(405, Call(server, "POST", "/health").Status);
        Assert.Equal(405, Call(server, "GET", $"/session/{tab.Id}/click").Status);
        Assert.Equal(404, Call(server, "GET", "/nowhere").Status);
        // A known tab with an extra path segment is still an unknown route, 404, even for its
        // owner.
        Assert.Equal(404, Call(server, "GET", $"/session/{tab.Id}/read/more", "c1").Status);
        var missing = Call(server, "GET", "/session/nosuch/read", "c1");
        Assert.Equal(404, missing.Status);
        Assert.Contains("no such session", (string)missing.Body["error"]);
        // Another conversation may not close c1's tab. It gets 409 with the owner's name in the
        // error, and the tab stays open.
        var other = Call(server, "DELETE", $"/session/{tab.Id}", "c2");
        Assert.Equal(409, other.Status);
        Assert.Contains("One", (string)other.Body["error"]);
        Assert.NotNull(UiThread.Run(() => pane.Tab(tab.Id)));
        Assert.Equal(200, Call(server, "DELETE", $"/session/{tab.Id}", "c1").Status);
        Assert.Null(UiThread.Run(() => pane.Tab(tab.Id)));
    }

    [Fact]
    public void TabLimitClosesTheOldestIdleAgentTabsAndSaysSo()
    {
        var pane = UiThread.Run(() => new BrowserPaneController());
        var server = new ControlServer(Port, pane);
        Settings.MaxAgentTabs = 3;
        try
        {
            var ids = UiThread.Run(() => Enumerable.Range(0, 5).Select(i =>
            {
                var tab = pane.CreateTab(null, null, new TabOwner("c1", ""), false, false);
                // Tab i was last touched 30 - i minutes ago, so ids[0] is the oldest.
                tab.LastTouched = DateTime.UtcNow.AddMinutes(-30 + i);
                return tab.Id;
            }).ToList());
            var user = UiThread.Run(() => { pane.OpenUserTab("about:blank"); return pane.Tabs.Last().Id; });
            // Touching ids[4] as an explicit session applies the limit. Five agent tabs against a
            // limit of 3 close ids[0] and ids[1], and the user's tab is neither counted nor
            // closed.
            UiThread.Run(() => pane.AgentTouched(pane.Tab(ids[4])!, explicitSession: true));
            Assert.Equal(new[] { ids[2], ids[3], ids[4], user }, UiThread.Run(() => pane.Tabs.Select(t => t.Id).ToArray()));
            Assert.Equal(3, UiThread.Run(() => pane.AgentTabCount));
            // A request to a tab closed by the limit gets an error that names the limit. A tab
            // that survived has no such note.
            Assert.Contains("tab limit (3)", (string)Call(server, "GET", $"/session/{ids[0]}/read", "c1").Body["error"]);
            Assert.Null(UiThread.Run(() => pane.ClosedByLimitNote(ids[2])));
        }
        finally { Settings.MaxAgentTabs = TabLimit.DefaultLimit; }
    }
}
