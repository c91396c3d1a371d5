using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using EvviRio;
using Microsoft.Web.WebView2.WinForms;

namespace Tests;

/// <summary>A second copy of the bundled stand-in agent, as an agent elsewhere on the network.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Static, so every test shares one port; the port-taken test points the local agent at it to
    /// force a collision.
    /// </summary>
    public static readonly int Port = UiThread.FreePort();
    public readonly string Url = $"http://127.0.0.1:{Port}/ui/";
    readonly Process _p;

    public StandIn()
    {
        var dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The bridge test logs in with this user and password.
        File.WriteAllText(Path.Combine(dir, "config.json"), $"{{\"port\":{Port},\"webui_user\":\"u\",\"webui_password\":\"p\"}}");
        _p = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "agent", "bratania-agent.exe"), $"serve --data \"{dir}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // Polls /health up to 100 times, 100 ms apart (about 10 seconds). Errors are swallowed
        // while the process is not yet listening.
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetAsync($"http://127.0.0.1:{Port}/health").Result.IsSuccessStatusCode) return; } catch { }
            Thread.Sleep(100);
        }
        throw new TimeoutException("the stand-in agent did not start");
    }

    /// <summary>
    /// Errors from Kill, such as a process already gone, are ignored.
    /// </summary>
    public void Dispose() { try { _p.Kill(); } catch { } }
}

/// <summary>
/// Tests in one xUnit collection run one after another. These tests need that because they all
/// drive the single shared local agent and its config file.
/// </summary>
[Collection("agent")]
public class LocalAgentTests : IClassFixture<StandIn>
{
    static readonly LocalAgent Local = LocalAgent.Shared;
    readonly StandIn _remote;
    public LocalAgentTests(StandIn remote) => _remote = remote;

    [Fact]
    public void InstallStartSignInStop()
    {
        var states = new List<LocalAgent.Kind>();
        var ready = 0;
        // Handlers are set on the UI thread, and the states list is read back through it as well.
        UiThread.Run(() => { Local.OnState = s => states.Add(s.Kind); Local.OnReady = () => ready++; });
        Local.Install(new LocalAgent.Engine { Provider = "openai", Key = "sk-test", Model = "gpt-test", AgentName = "Test" });
        Assert.Equal("sk-test", Json.Str(Local.Config, "api_key"));
        Assert.Equal(LocalAgent.BundledVersion, Local.InstalledVersion);
        Local.Start();
        UiThread.WaitFor(() => ready == 1, 30, "OnReady");
        // Only the last two states are compared, so whatever was reported before Start does not
        // matter.
        Assert.Equal(new[] { LocalAgent.Kind.Starting, LocalAgent.Kind.Running }, UiThread.Run(() => states.Skip(states.Count - 2).ToArray()));
        using (var signedIn = new ManualResetEventSlim())
        {
            Local.Login(_ => signedIn.Set());
            Assert.True(signedIn.Wait(20_000));
        }
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, Local.Entry.ApiBase + "/ui/api/chats");
        // The session cookie from Login is what authorises this call.
        req.Headers.Add("Cookie", Local.SessionCookie);
        Assert.Equal(HttpStatusCode.OK, http.SendAsync(req).Result.StatusCode);
        // Counts pause actions rather than testing for one, since earlier runs against the same
        // agent may have left some.
        int Paused()
        {
            using var actions = new HttpRequestMessage(HttpMethod.Get, Local.Entry.ApiBase + "/ui/api/browser-connection");
            actions.Headers.Add("Cookie", Local.SessionCookie);
            return System.Text.RegularExpressions.Regex.Matches(http.SendAsync(actions).Result.Content.ReadAsStringAsync().Result, "\"action\":\"pause\"").Count;
        }
        var paused = Paused();
        // Against a running local agent, PauseOnQuit must add exactly one pause action.
        ChromeConnection.Shared.PauseOnQuit();
        Assert.Equal(paused + 1, Paused());
        Local.Stop();
        UiThread.WaitFor(() => states.Last() == LocalAgent.Kind.Stopped, 10, "Stopped");
        Assert.False(Local.IsRunning);
        Assert.Equal("stopped", LocalAgent.Describe(Local.CurrentState));
    }

    /// <summary>With no local agent, nothing is posted to whatever listens on its default port.</summary>
    [Fact]
    public void TheBrowserConnectionIsLeftAloneWithoutALocalAgent()
    {
        // The config is kept aside and deleted so no local agent appears installed. It is written
        // back afterwards only if it existed.
        var config = File.Exists(LocalAgent.ConfigPath) ? File.ReadAllText(LocalAgent.ConfigPath) : null;
        File.Delete(LocalAgent.ConfigPath);
        // Anything PauseOnQuit sent to the default port would show up here as a pending
        // connection.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, LocalAgent.DefaultPort);
        listener.Start();
        try
        {
            ChromeConnection.Shared.PauseOnQuit();
            Assert.False(listener.Pending());
        }
        finally
        {
            listener.Stop();
            if (config != null) File.WriteAllText(LocalAgent.ConfigPath, config);
        }
    }

    [Fact]
    public void FailsWithTheReasonWhenThePortIsTaken()
    {
        Local.Install(new LocalAgent.Engine { Provider = "anthropic", Key = "k" });
        var config = File.ReadAllText(LocalAgent.ConfigPath);
        var taken = Json.ParseObject(config);
        taken["port"] = StandIn.Port;
        File.WriteAllText(LocalAgent.ConfigPath, Json.Serialize(taken));
        try
        {
            Local.Start();
            UiThread.WaitFor(() => Local.CurrentState.Kind == LocalAgent.Kind.Failed, 20, "Failed");
            Assert.Contains("cannot listen on 127.0.0.1:" + StandIn.Port, Local.CurrentState.Message);
        }
        finally { File.WriteAllText(LocalAgent.ConfigPath, config); }
    }

    /// <summary>A job queued on the agent is polled, acknowledged, performed by the control
    /// server and its reply reaches the agent.</summary>
    [Fact]
    public void BridgeAnswersAQueuedJob()
    {
        Settings.Agents = new List<AgentEntry> { AgentEntry.Normalize(_remote.Url, "remote") };
        Settings.ActiveAgent = 0;
        var jar = new CookieContainer();
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = jar });
        Assert.True(http.PostAsync(_remote.Url + "login", new StringContent("{\"username\":\"u\",\"password\":\"p\"}", System.Text.Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
        // The control must be created on the UI thread before its CoreWebView2 can be initialised.
        var view = UiThread.Run(() => { var w = new WebView2(); w.CreateControl(); return w; });
        UiThread.Await(async () => { await view.EnsureCoreWebView2Async(); Cookies.Host = view.CoreWebView2; return await Cookies.StoreAsync(jar.GetCookies(new Uri(_remote.Url)).Cast<Cookie>()); });
        var bridge = UiThread.Run(() => { var b = new BrowserBridge(new ControlServer(18792, null!)); b.Start(); return b; });
        try
        {
            UiThread.WaitFor(() => bridge.Connected, 20, "the bridge");
            var id = Json.Str(Json.ParseObject(http.PostAsync(_remote.Url + "api/browser-bridge/enqueue", new StringContent("{\"method\":\"POST\",\"path\":\"/task\"}")).Result.Content.ReadAsStringAsync().Result), "id");
            // wait=30 asks the agent to hold the request for up to 30 seconds until the job has a
            // result.
            var result = Json.ParseObject(http.GetStringAsync(_remote.Url + "api/browser-bridge/result?wait=30&id=" + id).Result);
            Assert.Equal("done", Json.Str(result, "state"));
            // The 501 naming autonomous task mode comes from the control server, so seeing it here
            // proves the reply travelled back to the agent.
            Assert.Equal(501, Json.Int(result, "status"));
            Assert.Contains("autonomous task mode", Json.Str(result["body"] as Dictionary<string, object?>, "error"));
        }
        finally { UiThread.Run(bridge.Stop); }
    }

    [Theory]
    [InlineData("http://127.0.0.1:{0}/ui/", "Online · v")]
    [InlineData("http://127.0.0.1:1/ui/", "Offline — connection refused")]
    [InlineData("http://exa mple:80/ui/", "Bad address")]
    public void ProbeWording(string url, string prefix)
        => Assert.StartsWith(prefix, AgentsWindow.ProbeAsync(new AgentEntry { Url = string.Format(url, StandIn.Port) }).Result.Text);

    /// <summary>
    /// Parts compare as numbers, so 1.2 is less than 1.10. 1.0 and 1.0.0 are equal, and a leading v
    /// or a -beta suffix is tolerated.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.2", "1.10", true)]
    [InlineData("1.10.0", "1.9.9", false)]
    [InlineData("1.0", "1.0.0", false)]
    [InlineData("v1.0.0-beta", "1.0.1", true)]
    public void VersionLess(string a, string b, bool less) => Assert.Equal(less, LocalAgent.VersionLess(a, b));

    /// <summary>
    /// Local means loopback or localhost on the local agent's port, whatever the scheme, path or
    /// fragment.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:{0}/ui/", true)]
    [InlineData("https://localhost:{0}/ui/#/chat/1", true)]
    [InlineData("http://127.0.0.1:1/ui/", false)]
    [InlineData("https://agent2.test:{0}/ui/", false)]
    public void IsLocal(string url, bool local)
        => Assert.Equal(local, LocalAgent.IsLocal(new AgentEntry { Url = string.Format(url, Local.Port) }));

    /// <summary>
    /// Without a scheme, https is assumed. /ui/ is added when missing, spaces are trimmed and a
    /// fragment is kept. The label is the host, and ApiBase drops the path; "uihost" still gets
    /// /ui/ added.
    /// </summary>
    [Theory]
    [InlineData("agent2.test:18670", "https://agent2.test:18670/ui/", "agent2.test", "https://agent2.test:18670")]
    [InlineData(" http://h/ui/#/chat/1 ", "http://h/ui/#/chat/1", "h", "http://h")]
    [InlineData("https://h:1/", "https://h:1/ui/", "h", "https://h:1")]
    [InlineData("uihost:7800", "https://uihost:7800/ui/", "uihost", "https://uihost:7800")]
    public void NormalizeAndApiBase(string raw, string url, string label, string apiBase)
    {
        var e = AgentEntry.Normalize(raw);
        Assert.Equal((url, label, apiBase), (e.Url, e.Label, e.ApiBase));
    }

    [Fact]
    public void RenameAndReplaceUrl()
    {
        Settings.Agents = new List<AgentEntry> { Local.Entry, new() { Label = "a", Url = "https://agent2.test:18670/ui/", CertSha256 = "AA" } };
        // Labels are trimmed, and an empty name falls back to the host.
        Settings.Rename(1, "  Work  ");
        Assert.Equal("Work", Settings.Agents[1].Label);
        Settings.Rename(1, "");
        Assert.Equal("agent2.test", Settings.Agents[1].Label);
        // Index 0 is the local agent. Its name is kept as LocalAgentAlias, cut to 60 characters,
        // and an empty name clears it back to the default label.
        Settings.Rename(0, new string('x', 70));
        Assert.Equal(60, Settings.LocalAgentAlias!.Length);
        Settings.Rename(0, "");
        Assert.Equal(("Local agent (this PC)", (string?)null), (Settings.Agents[0].Label, Settings.LocalAgentAlias));
        // The certificate pin survives a change of port or host case but is dropped when the host
        // changes.
        Settings.ReplaceUrl(1, "https://AGENT2.test:18671/ui/");
        Assert.Equal("AA", Settings.Agents[1].CertSha256);
        Settings.ReplaceUrl(1, "https://agent3.test:18671/ui/");
        Assert.Null(Settings.Agents[1].CertSha256);
    }

    /// <summary>
    /// Only a 200 whose body is an object with ok true counts as Accepted. Any other ok is
    /// Withdrawn, and 405 is Legacy. A blank, non-object or malformed body, any other status, or a
    /// transport error is Failed.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"ok\":true}", false, BrowserBridge.AckVerdict.Accepted)]
    [InlineData(200, "{\"ok\":false}", false, BrowserBridge.AckVerdict.Withdrawn)]
    [InlineData(200, "{\"ok\":\"yes\"}", false, BrowserBridge.AckVerdict.Withdrawn)]
    [InlineData(405, "", false, BrowserBridge.AckVerdict.Legacy)]
    [InlineData(200, " ", false, BrowserBridge.AckVerdict.Failed)]
    [InlineData(200, "[true]", false, BrowserBridge.AckVerdict.Failed)]
    [InlineData(200, "{oops", false, BrowserBridge.AckVerdict.Failed)]
    [InlineData(500, "{\"ok\":true}", false, BrowserBridge.AckVerdict.Failed)]
    [InlineData(200, "{\"ok\":true}", true, BrowserBridge.AckVerdict.Failed)]
    public void AckVerdict(int status, string body, bool error, BrowserBridge.AckVerdict verdict)
        => Assert.Equal(verdict, BrowserBridge.Verdict(status, body, error));

    /// <summary>
    /// Status 0 with failed set is a transport failure and is retried. 503 and 429 are retried at
    /// attempts up to 3 but not at 4; 404 and 200 are never retried. Backoff doubles and stops at 4
    /// seconds: attempts 1, 2, 3, 4 wait 1, 2, 4, 4.
    /// </summary>
    [Theory]
    [InlineData(0, true, 1, true, 1)]
    [InlineData(503, false, 2, true, 2)]
    [InlineData(429, false, 3, true, 4)]
    [InlineData(503, false, 4, false, 4)]
    [InlineData(404, false, 1, false, 1)]
    [InlineData(200, false, 1, false, 1)]
    public void ReplyRetry(int status, bool failed, int attempt, bool retry, int backoffSeconds)
    {
        Assert.Equal(retry, BrowserBridge.ReplyShouldRetry(status, failed, attempt));
        Assert.Equal(TimeSpan.FromSeconds(backoffSeconds), BrowserBridge.ReplyBackoff(attempt));
    }

    /// <summary>The Own-AI-key checks in SetupWindow.Go: the refusal shown, or the engine handed on.</summary>
    [Theory]
    [InlineData(2, "", "m", "", "⚠ Paste the API key for OpenAI API.", null)]
    [InlineData(3, "", "m", "", "⚠ Enter the server URL.", null)]
    [InlineData(2, "k", "", "", "⚠ Enter the model id.", null)]
    [InlineData(0, "k", "", "", "Installing the agent…", "default-security")]
    [InlineData(1, "k", "", "", "Installing the agent…", "")]
    [InlineData(3, "", "m", "http://127.0.0.1:1/v1", "Installing the agent…", "m")]
    public void OwnKeyChecks(int provider, string key, string model, string baseUrl, string status, string? installedModel)
    {
        var (shown, engine) = UiThread.Run(() =>
        {
            using var w = new SetupWindow(true);
            LocalAgent.Engine? got = null;
            w.OnInstallLocal = e => got = e;
            // Private fields are reached by name, so renaming one breaks the test only at run
            // time.
            T F<T>(string name) => (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
            F<RadioButton>("_modeLocal").Checked = true;
            F<ComboBox>("_providerPopup").SelectedIndex = provider;
            F<TextBox>("_keyField").Text = key;
            F<TextBox>("_modelField").Text = model;
            F<TextBox>("_baseUrlField").Text = baseUrl;
            typeof(SetupWindow).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, null);
            return (F<Label>("_status").Text, got);
        });
        Assert.Equal(status, shown);
        Assert.Equal(installedModel, engine?.Model);
    }

    /// <summary>First run, Existing agent: the address is handed on and the window's close does not quit the app.</summary>
    [Fact]
    public void ConnectingAnExistingAgentOnFirstRunDoesNotQuit()
    {
        var (url, quit) = UiThread.Run(() =>
        {
            var quitAsked = false;
            // Application.Exit closes every open form with ApplicationExitCall. The sentinel
            // records that and cancels, so a quit is seen without ending the test's UI thread.
            using var sentinel = new Form { ShowInTaskbar = false };
            sentinel.FormClosing += (_, e) => { quitAsked |= e.CloseReason == CloseReason.ApplicationExitCall; e.Cancel = true; };
            sentinel.Show();
            var w = new SetupWindow(false);
            string? got = null;
            // The window closes inside the handler, so its close runs after the address is handed
            // on.
            w.OnConnectRemote = u => { got = u; w.Close(); };
            w.Show();
            T F<T>(string name) => (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
            F<RadioButton>("_modeRemote").Checked = true;
            F<TextBox>("_remoteUrlField").Text = "http://127.0.0.1:18672/ui/";
            typeof(SetupWindow).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, null);
            return (got, quitAsked);
        });
        Assert.Equal("http://127.0.0.1:18672/ui/", url);
        Assert.False(quit);
    }

    /// <summary>A local agent already running when the agent view starts is loaded once the view is ready.</summary>
    [Fact]
    public void AViewThatStartsAfterTheAgentIsReadyLoadsIt()
    {
        var ready = 0;
        var saved = Settings.Agents;
        Local.Install(new LocalAgent.Engine { Provider = "openai", Key = "k", Model = "m" });
        Settings.Agents = new List<AgentEntry> { Local.Entry };
        Settings.ActiveAgent = 0;
        // OnState is cleared so the handler left by an earlier test stops collecting.
        UiThread.Run(() => { Local.OnState = null; Local.OnReady = () => ready++; });
        Local.Start();
        Form? form = null;
        try
        {
            UiThread.WaitFor(() => ready == 1, 30, "OnReady");
            form = UiThread.Run(() => { var f = new Form(); f.Controls.Add(new AgentViewController { Dock = DockStyle.Fill }); f.Show(); return f; });
            // The second OnReady is the late view loading the agent; 90 seconds allows for
            // WebView2 start-up.
            UiThread.WaitFor(() => ready == 2, 90, "OnReady once the view is ready");
        }
        finally
        {
            UiThread.Run(() => form?.Dispose());
            Local.Stop();
            Settings.Agents = saved;
        }
    }
}
