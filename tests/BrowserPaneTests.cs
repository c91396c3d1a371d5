/*
 * Checks the pane's rules without a window: TabLimit.Evictions, BrowserPaneMemory,
 * UserActivityLog.Take and Classify, BrowserCertificateRequest completion, and BrowserDownloads
 * naming and summaries. Most theories pack a scenario into a short string that the test body
 * decodes, so each InlineData row reads as one case. The certificate test creates and finishes its
 * request on the UI thread through UiThread.Run and waits for it with UiThread.WaitFor.
 */
using System.Text;
using System.Threading;
using EvviRio;
using Microsoft.Web.WebView2.Core;
using Decision = EvviRio.BrowserCertificateRequest.Decision;

namespace Tests;

/// <summary>The browser pane's rules: tab limit, pane memory, user activity, certificate
/// requests and downloads.</summary>
public class BrowserPaneTests
{
    // Tabs oldest first as "id[:flags]": i idle, c current, b busy, k kept, u the user's own.
    [Theory]
    [InlineData("a:i b:i c:i d:i e:i", "a b")]             // idle, oldest first
    [InlineData("a:ic b:ib c:ik d:i e:i", "d e")]          // never current, busy or kept
    [InlineData("a:iu b:i c:i d:i", "")]                   // the user's tabs neither count nor close
    [InlineData("a b c d e f", "")]                        // active tabs stay up to twice the limit
    [InlineData("a b:i c d e f g h", "b a")]               // idle first, then the hard cap
    public void TabLimitEvictions(string tabs, string expected)
    {
        // One fixed "now" is passed to Evictions, so tab ages are exact. An idle tab is ten
        // minutes older than an active one.
        var now = DateTime.UtcNow;
        // Each token gives a tab named by its first letter. Its second argument is false for the
        // user's own tabs ("u"). Subtracting 20 seconds at position n puts earlier tokens further
        // back, so the list runs oldest first. For "a b:i c d e f g h" with limit 3, eight counted
        // tabs exceed twice the limit. Idle b goes first, then the oldest active a, which gives "b
        // a".
        var list = tabs.Split(' ').Select((t, n) =>
        {
            var f = t.Contains(':') ? t.Split(':')[1] : "";
            return new TabLimit.Tab(t[..1], !f.Contains('u'), f.Contains('c'), f.Contains('b'),
                now.AddMinutes(f.Contains('i') ? -10 : 0).AddSeconds(n - 20));
        });
        // The kept tab is not a flag on Tab but a separate argument, taken from the first token
        // containing "k".
        var keep = tabs.Split(' ').FirstOrDefault(t => t.Contains('k'))?[..1];
        Assert.Equal(expected, string.Join(" ", TabLimit.Evictions(list, 3, now, keep)));
    }

    // Steps: A agent opened a session, a agent acted in a tab, U+/U- the user opened/closed.
    [Theory]
    [InlineData("", false, false)]
    [InlineData("A", true, true)]
    [InlineData("a", false, false)]
    [InlineData("A a", true, true)]
    [InlineData("U- A", false, false)]
    [InlineData("A U-", false, true)]
    [InlineData("U+ a", true, true)]
    public void PaneMemory(string steps, bool open, bool agentOpens)
    {
        // In each step, U+ or U- sets the user's choice for c1. A and a call AgentBrowsed, with
        // true only for an opened session, and last keeps what the final agent step returned. For
        // example, "A U-" leaves the pane closed, though the earlier A had reported that the agent
        // opens it.
        var memory = new BrowserPaneMemory();
        var last = false;
        foreach (var s in steps.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (s[0] == 'U') memory.UserSet("c1", s[1] == '+');
            else last = memory.AgentBrowsed("c1", s == "A");
        Assert.Equal(open, memory.IsOpen("c1"));
        Assert.Equal(agentOpens, last);
        // Only c1 is ever touched, so c2 stays closed.
        Assert.False(memory.IsOpen("c2"));
    }

    [Fact]
    public void UserActivityTakeHandsEachConversationWhatItHasNotSeen()
    {
        // Take hands each conversation only the records it has not yet taken, so c2's first call
        // still sees all four earlier records.
        var log = new UserActivityLog();
        for (var i = 0; i < 3; i++) log.Record("link", "https://a.test/" + i);
        Assert.Equal(3, log.Take("c1").Count);
        Assert.Empty(log.Take("c1"));
        log.Record("form", "https://a.test/x");
        Assert.Single(log.Take("c1"));
        Assert.Equal(4, log.Take("c2").Count);
        for (var i = 0; i < 50; i++) log.Record("link", "https://b.test/" + i);
        // After 50 more records, c1 gets back Capacity records, not 50, so only the newest
        // Capacity are held.
        Assert.Equal(UserActivityLog.Capacity, log.Take("c1").Count);
        log.Record("reload", "https://b.test/");
        Assert.Equal("reload", Assert.Single(log.Take("c1")).Kind);
    }

    [Theory]
    [InlineData(CoreWebView2NavigationKind.BackOrForward, "back_forward", false, false, "back_forward")]
    [InlineData(CoreWebView2NavigationKind.Reload, "reload", false, false, "reload")]
    [InlineData(CoreWebView2NavigationKind.NewDocument, "reload", false, false, null)]
    [InlineData(CoreWebView2NavigationKind.NewDocument, null, true, false, "link")]
    [InlineData(CoreWebView2NavigationKind.NewDocument, null, true, true, "form")]
    [InlineData(CoreWebView2NavigationKind.Reload, null, true, false, "reload")]
    [InlineData(CoreWebView2NavigationKind.BackOrForward, null, true, true, "back_forward")]
    public void UserActivityClassify(CoreWebView2NavigationKind kind, string? pending, bool input, bool posted, string? expected) =>
        Assert.Equal(expected, UserActivityLog.Classify(kind, pending!, input, posted));

    /// <summary>
    /// The certificate became valid a day ago and expires after daysLeft days, so -1 gives one that
    /// is already expired.
    /// </summary>
    static BrowserCertificate Certificate(int daysLeft) => new()
    {
        Host = "127.0.0.1", Port = 8443, Fingerprint = new string('a', 64), Subject = "CN=test",
        ValidFrom = DateTime.UtcNow.AddDays(-1), ValidUntil = DateTime.UtcNow.AddDays(daysLeft),
    };

    [Theory]
    [InlineData(Decision.Once, 30, Decision.Once)]
    [InlineData(Decision.Remember, 30, Decision.Remember)]
    [InlineData(Decision.Cancel, 30, Decision.Cancel)]
    [InlineData(Decision.Once, -1, Decision.Cancel)]       // no longer valid: always Cancel
    [InlineData(null, 30, Decision.Cancel)]                // unanswered: the timeout cancels
    public void CertificateRequestFinishesOnce(Decision? choice, int daysLeft, Decision expected)
    {
        var got = new List<Decision>();
        // The constructor's callback and the one added next both append to got, so each finished
        // decision appears twice. The last argument, 0.3, sets the request's timeout.
        var request = UiThread.Run(() => new BrowserCertificateRequest(Certificate(daysLeft), null, "tab", got.Add, 0.3));
        UiThread.Run(() => request.AddCompletion(got.Add));
        if (choice is { } c) UiThread.Run(() => request.Finish(c));
        UiThread.WaitFor(() => !request.IsPending, 5, "the request to finish");
        Thread.Sleep(500);   // past the timeout: it must not finish the request again
        // A second Finish after the first, or after the timeout, must leave got unchanged, with
        // exactly two entries.
        UiThread.Run(() => request.Finish(Decision.Remember));
        Assert.Equal(new[] { expected, expected }, UiThread.Run(() => got.ToArray()));
        var late = (Decision?)null;
        // A completion added after the request has finished is called at once with Cancel, even
        // when the request finished with Once or Remember.
        request.AddCompletion(d => late = d);
        Assert.Equal(Decision.Cancel, late);
    }

    [Theory]
    [InlineData("../../etc/passwd", "passwd")]
    [InlineData(@"C:\Users\x\report.pdf", "report.pdf")]
    [InlineData("re:port?<1>.pdf", "report1.pdf")]
    [InlineData(" ..hidden.. ", "hidden")]
    [InlineData("con.txt", "_con.txt")]
    [InlineData("COM1.tar.gz", "_COM1.tar.gz")]
    [InlineData("...", "download")]
    [InlineData("a\u202Eb\u0007.txt", "ab.txt")]
    public void DownloadSafeName(string suggested, string expected) =>
        Assert.Equal(expected, BrowserDownloads.SafeName(suggested));

    [Fact]
    public void DownloadSafeNameCutsAt180Bytes() =>
        Assert.Equal(180, Encoding.UTF8.GetByteCount(BrowserDownloads.SafeName(new string('é', 120) + ".txt")));

    [Fact]
    public void DownloadSummariesKeepTheLatestFinishedAndNoteOnlyWhenThereAreAny()
    {
        // With no records, AddingMetadata adds no download_note.
        var downloads = new BrowserDownloads(Path.GetTempPath());
        Assert.False(downloads.AddingMetadata(new()).ContainsKey("download_note"));
        for (var i = 0; i < 25; i++)
            downloads.Records.Add(new BrowserDownloads.Record { Filename = $"f{i}", State = i == 24 ? "completed" : "failed", Destination = "/d/f24", Error = i == 24 ? null : "x" });
        var all = downloads.Summaries();
        // Only the latest 20 are summarised, f5 to f24. A failed record carries an error and no
        // path, and the completed one carries its destination as path.
        Assert.Equal(20, all.Count);
        Assert.Equal("f5", all[0]["filename"]);
        Assert.Equal("/d/f24", all[^1]["path"]);
        Assert.False(all[0].ContainsKey("path"));
        Assert.Equal("x", all[0]["error"]);
        Assert.True(downloads.AddingMetadata(new()).ContainsKey("download_note"));
    }
}
