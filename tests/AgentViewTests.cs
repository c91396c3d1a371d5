/*
 * Exercises the agent view end to end and checks its helpers directly. The live test serves a page
 * from a local HttpListener. It then drives find and a synthetic mouse click through WebView2 and
 * checks where links and hash routes are reported. Theory tests pass zoom-key JSON, PEM text and
 * route URLs straight to static or private methods, with private members reached by reflection.
 * Trust tests pin certificates through the shared AgentTrust instance under a temporary
 * Settings.Agents list, and inspection tests build self-signed certificates that each carry one
 * flaw.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using EvviRio;
using Microsoft.Web.WebView2.Core;

namespace Tests;

/// <summary>The agent view and its rules: zoom keys, routes, certificate trust and inspection.</summary>
public class AgentViewTests
{
    [Fact]
    public void AgentViewShowsTheAgentAndSendsAnotherHostsLinkToTheBrowserPane()
    {
        var port = UiThread.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var external = $"http://localhost:{port}/elsewhere";
        // Background loop that answers every request with the same page until the listener stops.
        _ = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                // The large link font gives the click point room inside the link. The two
                // paragraphs repeat "two words" split over b and i elements, so find must match
                // across inline elements and count two hits.
                var body = Encoding.UTF8.GetBytes($"<html><head><title>Agent page</title></head><body>" +
                    $"<a id='out' href='{external}' style='display:block;font-size:40px'>out</a>" +
                    "<p><b>two</b> <i>words</i></p><p><b>two</b> <i>words</i></p></body></html>");
                ctx.Response.ContentType = "text/html";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        var agent = $"http://127.0.0.1:{port}/";
        // Settings.Agents is global, so the old list is kept and put back in finally.
        var saved = Settings.Agents;
        Settings.Agents = new List<AgentEntry> { new() { Label = "test", Url = agent } };
        var opened = new List<string>();
        var conversations = new List<string>();
        var (form, view) = UiThread.Run(() =>
        {
            var f = new Form { Width = 900, Height = 700 };
            // The callbacks record into plain lists that the assertions below read.
            var v = new AgentViewController { Dock = DockStyle.Fill, OpenInBrowserPane = opened.Add, OnConversationChange = conversations.Add };
            f.Controls.Add(v);
            f.Show();
            return (f, v);
        });
        try
        {
            // The private _ready flag is read by reflection; the page is loaded only after the
            // browser reports ready.
            var ready = typeof(AgentViewController).GetField("_ready", BindingFlags.NonPublic | BindingFlags.Instance)!;
            UiThread.WaitFor(() => (bool)ready.GetValue(view), 90, "the agent view's browser");
            UiThread.Run(() => view.LoadUrl(agent));
            UiThread.WaitFor(() => view.WebView.CoreWebView2.DocumentTitle == "Agent page", 30, "the agent page");

            // Find: a phrase over two inline elements, then the previous match where the culture's minus sign is not ASCII.
            var findField = (TextBox)typeof(FindBar).GetField("_field", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view.Find);
            var findCount = (Label)typeof(FindBar).GetField("_count", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view.Find);
            UiThread.Run(() => { view.Find.Open(); findField.Text = "two words"; });
            // Typing the phrase selects the first of the two matches.
            UiThread.WaitFor(() => findCount.Text == "1 of 2", 15, "the phrase");
            // A culture whose negative sign is U+2212 is set only around FindPrevious and restored
            // in finally. Going back from match 1 must wrap to match 2 under that culture.
            UiThread.Run(() =>
            {
                var culture = Thread.CurrentThread.CurrentCulture;
                var minus = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
                minus.NumberFormat.NegativeSign = "\u2212";
                Thread.CurrentThread.CurrentCulture = minus;
                try { view.Find.FindPrevious(); } finally { Thread.CurrentThread.CurrentCulture = culture; }
            });
            UiThread.WaitFor(() => findCount.Text == "2 of 2", 15, "the previous match");
            UiThread.Run(() => view.Find.Close());

            // The user clicks the link to another host.
            var at = UiThread.Await(() => view.WebView.CoreWebView2.ExecuteScriptAsync(
                "(function(){ var r = document.getElementById('out').getBoundingClientRect(); return [r.left + 5, r.top + 5]; })()"));
            // The script returns a JSON pair such as [13,13]; trimming the brackets and splitting
            // on the comma gives x and y, five pixels inside the link's corner.
            var xy = at.Trim('[', ']').Split(',');
            // A press followed by a release through the DevTools protocol makes one left click at
            // that point.
            foreach (var type in new[] { "mousePressed", "mouseReleased" })
                UiThread.Await(() => view.WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    $"{{\"type\":\"{type}\",\"x\":{xy[0]},\"y\":{xy[1]},\"button\":\"left\",\"clickCount\":1}}"));
            UiThread.WaitFor(() => opened.Count > 0, 15, "the link to reach the browser pane");
            // Exactly one URL, the external one, must reach the browser pane.
            Assert.Equal(new[] { external }, opened);

            // The agent page stays, and its hash route names the open conversation.
            UiThread.Await(() => view.WebView.CoreWebView2.ExecuteScriptAsync("location.hash = '#/chat/42'"));
            UiThread.WaitFor(() => conversations.Count > 0, 15, "the conversation route");
            Assert.Equal(new[] { "42" }, conversations);
            Assert.StartsWith(agent, UiThread.Run(() => view.WebView.CoreWebView2.Source));
        }
        finally
        {
            // The form is disposed on the UI thread before the settings are restored and the
            // listener is stopped.
            UiThread.Run(() => form.Dispose());
            Settings.Agents = saved;
            listener.Stop();
        }
    }

    /// <summary>
    /// Zoom messages yield their dir value, including 0; any other message kind or unparsable text
    /// yields null.
    /// </summary>
    [Theory]
    [InlineData("{\"bratania\":\"zoom\",\"dir\":1}", 1)]
    [InlineData("{\"bratania\":\"zoom\",\"dir\":-1}", -1)]
    [InlineData("{\"bratania\":\"zoom\",\"dir\":0}", 0)]
    [InlineData("{\"bratania\":\"find\",\"key\":\"f\"}", null)]
    [InlineData("not json", null)]
    public void ZoomKeyMessagesGiveTheirDirection(string json, int? direction) =>
        Assert.Equal(direction, AgentViewController.ZoomKeyDirection(json));

    [Fact]
    public void PemToDerReadsTheCertificateBody()
    {
        // The body is wrapped with Base64 line breaks and CRLF armor lines, so the parser must
        // skip both; empty text or armor with no body gives null.
        var der = MakeCertificate("pem.test").RawData;
        var pem = "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";
        Assert.Equal(der, AgentViewController.PemToDer(pem));
        Assert.Null(AgentViewController.PemToDer(""));
        Assert.Null(AgentViewController.PemToDer("-----BEGIN CERTIFICATE-----\n-----END CERTIFICATE-----"));
    }

    /// <summary>
    /// Routes match with or without a slash after the hash, and the id is percent-decoded. An empty
    /// id, another route, no hash or a non-URL report nothing.
    /// </summary>
    [Theory]
    [InlineData("https://a.test/ui/#/chat/abc", "abc")]
    [InlineData("https://a.test/ui/#chat/abc", "abc")]
    [InlineData("https://a.test/ui/#/chat/a%20b", "a b")]
    [InlineData("https://a.test/ui/#/chat/", null)]
    [InlineData("https://a.test/ui/#/settings", null)]
    [InlineData("https://a.test/ui/", null)]
    [InlineData("not a url", null)]
    public void RoutesNameTheOpenConversationOnce(string href, string? id)
    {
        var seen = new List<string>();
        UiThread.Run(() =>
        {
            using var view = new AgentViewController { OnConversationChange = seen.Add };
            var route = typeof(AgentViewController).GetMethod("RouteChanged", BindingFlags.NonPublic | BindingFlags.Instance)!;
            route.Invoke(view, new object[] { href });
            route.Invoke(view, new object[] { href });   // HistoryChanged and NavigationCompleted both report it
        });
        // At most one entry is expected, because a repeated report of the same route is ignored.
        Assert.Equal(id == null ? Array.Empty<string>() : new[] { id }, seen);
    }

    [Fact]
    public void AgentTrustVerdicts()
    {
        // Each call makes a new key and serial, so the two certificates share a host name but
        // differ in fingerprint.
        var first = MakeCertificate("agent.test").RawData;
        var second = MakeCertificate("agent.test").RawData;
        var trust = AgentTrust.Shared;
        // Loopback is trusted without any pin.
        Assert.Equal(AgentTrust.Verdict.Trusted, trust.Evaluate("127.0.0.1", first, out _, out _));

        // The trust store is shared, so a fresh random host name keeps earlier pins from affecting
        // this test.
        var host = "agent-" + Guid.NewGuid().ToString("N") + ".test";
        var saved = Settings.Agents;
        Settings.Agents = new List<AgentEntry> { new() { Label = "pinned", Url = "https://" + host + ":7800/" } };
        try
        {
            // The first sight of the host's certificate is held as pending until approved.
            // Approval clears the pending entry and pins it. The same certificate is then trusted,
            // and a different one is reported as Changed along with the pinned fingerprint.
            Assert.Equal(AgentTrust.Verdict.NeedsApproval, trust.Evaluate(host, first, out var presented, out _));
            Assert.Equal(presented, trust.PeekPending(host));

            trust.Approve(presented);
            Assert.Null(trust.PeekPending(host));
            Assert.Equal(AgentTrust.Verdict.Trusted, trust.Evaluate(host, first, out _, out _));
            Assert.Equal(AgentTrust.Verdict.Changed, trust.Evaluate(host, second, out _, out var previous));
            Assert.Equal(presented.Fingerprint, previous);
            // A chain the platform accepts does not pass over the pin.
            Assert.False(AgentTrust.CheckCertificate(new HttpRequestMessage(HttpMethod.Get, $"https://{host}:7800/"), new X509Certificate2(second), null, SslPolicyErrors.None));
        }
        finally { Settings.Agents = saved; }
    }

    /// <summary>
    /// Each value names the single defect MakeCertificate puts into a test certificate.
    /// </summary>
    public enum Flaw { None, Expired, WrongHost, ClientOnlyUsage, NoTlsKeyUsage, WeakRsa }

    [Theory]
    [InlineData(Flaw.None, null)]
    [InlineData(Flaw.Expired, "expired")]
    [InlineData(Flaw.WrongHost, "not issued for site.test")]
    [InlineData(Flaw.ClientOnlyUsage, "not issued for a TLS server")]
    [InlineData(Flaw.NoTlsKeyUsage, "key usage")]
    [InlineData(Flaw.WeakRsa, "too weak")]
    public void InspectionRefusesFlawedCertificates(Flaw flaw, string? refusal)
    {
        // WrongHost issues the certificate for other.test while the origin is site.test. Inspect
        // gets the invalid-certificate status and the current time. A flawless certificate gives
        // no refusal and a parsed subject; each flaw gives a message containing its phrase.
        var cert = MakeCertificate(flaw == Flaw.WrongHost ? "other.test" : "site.test", flaw);
        var result = BrowserCertificateInspection.Inspect(CoreWebView2WebErrorStatus.CertificateIsInvalid, cert.RawData,
            new BrowserTlsOrigin("site.test", 443), DateTime.UtcNow);
        if (refusal == null)
        {
            Assert.Null(result.Invalid);
            Assert.Equal("site.test", result.Certificate!.Subject);
        }
        else Assert.Contains(refusal, result.Invalid);
    }

    // Mono has no CertificateRequest; its own certificate builder makes the test certificates.
    static X509Certificate2 MakeCertificate(string host, Flaw flaw = Flaw.None)
    {
        // WeakRsa uses a 1024-bit key and every other case uses 2048 bits.
        using var rsa = new RSACryptoServiceProvider(flaw == Flaw.WeakRsa ? 1024 : 2048);
        var now = DateTime.UtcNow;
        // A version 3 certificate whose issuer equals its subject, so it is self-signed. Expired
        // ended a day ago; the others run from yesterday for thirty days.
        var builder = new Mono.Security.X509.X509CertificateBuilder(3)
        {
            SerialNumber = Guid.NewGuid().ToByteArray(), IssuerName = "CN=" + host, SubjectName = "CN=" + host,
            NotBefore = flaw == Flaw.Expired ? now.AddDays(-30) : now.AddDays(-1), NotAfter = flaw == Flaw.Expired ? now.AddDays(-1) : now.AddDays(30),
            SubjectPublicKey = rsa, Hash = "SHA256",
        };
        // ClientOnlyUsage adds an extended key usage with this one purpose, which inspection must
        // refuse as not issued for a TLS server.
        if (flaw == Flaw.ClientOnlyUsage)
        {
            var eku = new Mono.Security.X509.Extensions.ExtendedKeyUsageExtension();
            eku.KeyPurpose.Add("1.3.6.1.5.5.7.3.2");
            builder.Extensions.Add(eku);
        }
        // NoTlsKeyUsage limits the key usage to keyCertSign alone.
        if (flaw == Flaw.NoTlsKeyUsage)
            builder.Extensions.Add(new Mono.Security.X509.Extensions.KeyUsageExtension { KeyUsage = Mono.Security.X509.Extensions.KeyUsages.keyCertSign });
        // Sign returns the encoded certificate bytes, which are loaded into an X509Certificate2.
        return new X509Certificate2(builder.Sign(rsa));
    }
}
