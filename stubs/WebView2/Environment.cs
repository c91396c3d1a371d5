// Stand-in for Microsoft Edge WebView2 (not the real package): the environment starts one headless
// Debian Chromium and talks to it over the Chrome DevTools Protocol, one browser websocket with
// flattened page sessions.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Thrown when no Chromium can be found, as WebView2 does when its runtime is missing.</summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions { public string? AdditionalBrowserArguments { get; set; } }

    /// <summary>
    /// Starts one headless Chromium per environment, at creation, and drives it over DevTools
    /// instead of hosting the Edge runtime. Unlike WebView2's environment, it has no public
    /// BrowserVersionString, UserDataFolder or controller-creating members.
    /// </summary>
    public class CoreWebView2Environment
    {
        internal Cdp Cdp = null!;
        internal string DefaultUserAgent = "";
        internal string DownloadFolder = "";
        internal readonly CoreWebView2Profile Profile;
        internal readonly ConcurrentDictionary<string, CoreWebView2> Pages = new();
        /// <summary>Origins ("host:port") with the server certificate whose errors were answered AlwaysAllow.</summary>
        internal readonly HashSet<string> AllowedOrigins = new();
        /// <summary>How often those were cleared: a decision that settles across a clear is not kept.</summary>
        internal int Clears;
        readonly ConcurrentDictionary<string, CoreWebView2DownloadOperation> _downloads = new();
        Process _browser = null!;

        CoreWebView2Environment() { Profile = new CoreWebView2Profile(this); }

        /// <summary>Chromium's executable: BRATANIA_CHROMIUM, the given folder, or PATH.</summary>
        static string? FindBrowser(string? folder)
        {
            // BRATANIA_CHROMIUM, when set, overrides even a given folder. A path there that does
            // not exist counts as no browser, and PATH is then not searched. WebView2 instead
            // looks in the given folder or the installed runtime.
            var set = System.Environment.GetEnvironmentVariable("BRATANIA_CHROMIUM");
            if (!string.IsNullOrEmpty(set)) return File.Exists(set) ? set : null;
            var names = new[] { "chromium", "chromium-browser", "google-chrome", "chrome" };
            var dirs = folder != null ? new[] { folder }
                : (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            foreach (var d in dirs)
                foreach (var n in names)
                    if (d.Length > 0 && File.Exists(Path.Combine(d, n))) return Path.Combine(d, n);
            return null;
        }

        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
        {
            var exe = FindBrowser(browserExecutableFolder)
                ?? throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            var psi = new ProcessStartInfo(exe, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            var m = System.Text.RegularExpressions.Regex.Match(text, @"\d+(\.\d+)+");
            return m.Success ? m.Value : throw new WebView2RuntimeNotFoundException("The browser at " + exe + " gave no version.");
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            var exe = FindBrowser(browserExecutableFolder)
                ?? throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            // Without a userDataFolder, the data goes to a per-process temp folder. WebView2 keeps
            // its default user data folder beside the app's executable.
            userDataFolder ??= Path.Combine(Path.GetTempPath(), "webview2-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(userDataFolder);
            var env = new CoreWebView2Environment { DownloadFolder = Path.Combine(userDataFolder, "Downloads.partial") };
            Directory.CreateDirectory(env.DownloadFolder);
            var portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            try { File.Delete(portFile); } catch { }

            // Chromium reads only the last --disable-features, so every list goes into one.
            var args = new List<string> { "--headless", "--remote-debugging-port=0", "--user-data-dir=" + userDataFolder,
                "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--no-default-browser-check", "--password-store=basic" };
            if (IsRoot()) args.Add("--no-sandbox");
            var disabled = new List<string> { "BackForwardCache" };
            foreach (var a in SplitArgs(options?.AdditionalBrowserArguments))
                if (a.StartsWith("--disable-features=", StringComparison.Ordinal)) disabled.Add(a.Substring(19));
                else args.Add(a);
            args.Add("--disable-features=" + string.Join(",", disabled));
            args.Add("about:blank");
            // A small shell watches this process and ends Chromium with it, however this process ends.
            var watch = Quote(exe) + " " + string.Join(" ", args.Select(Quote)) + " & c=$!; trap 'kill $c' TERM;"
                + " while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null && kill -0 $c 2>/dev/null; do sleep 1; done; kill $c 2>/dev/null";
            var psi = new ProcessStartInfo("/bin/sh", "-c " + Quote(watch))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            var tail = new ConcurrentQueue<string>();
            var browser = Process.Start(psi)!;
            env._browser = browser;
            browser.ErrorDataReceived += (_, e) => { if (e.Data != null) { tail.Enqueue(e.Data); while (tail.Count > 20) tail.TryDequeue(out string _); } };
            browser.OutputDataReceived += (_, _) => { };
            browser.BeginErrorReadLine(); browser.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => env.Close();

            string[]? lines = null;
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until && !browser.HasExited; await Task.Delay(100))
            {
                try { lines = File.ReadAllLines(portFile); } catch { continue; }
                if (lines.Length >= 2) break;
                lines = null;
            }
            if (lines == null)
            {
                env.Close();
                throw new WebView2RuntimeNotFoundException("The browser did not start: " + string.Join(" | ", tail));
            }
            env.Cdp = await Cdp.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()));
            env.Cdp.BrowserEvent = env.OnBrowserEvent;
            await env.Cdp.Call("Target.setDiscoverTargets", new { discover = true });
            await env.Cdp.Call("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = env.DownloadFolder, eventsEnabled = true });
            var version = await env.Cdp.Call("Browser.getVersion");
            // Settings.UserAgent starts from this Chromium agent with HeadlessChrome renamed to
            // Chrome, not from an Edge agent as in WebView2.
            env.DefaultUserAgent = version.GetProperty("userAgent").GetString()!.Replace("HeadlessChrome", "Chrome");
            return env;
        }

        internal void Close()
        {
            // SIGTERM to the watching shell, whose trap ends Chromium.
            try { if (!_browser.HasExited) kill(_browser.Id, 15); } catch { }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int kill(int pid, int signal);

        static bool IsRoot()
        {
            try { return File.ReadAllLines("/proc/self/status").Any(l => l.StartsWith("Uid:") && l.Split('\t')[1] == "0"); }
            catch { return false; }
        }

        static IEnumerable<string> SplitArgs(string? s) =>
            (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        static string Quote(string a) => a.IndexOfAny(new[] { ' ', '"', '\'', '$', '&', ';', '\\' }) < 0 ? a
            : "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$") + "\"";

        // Browser-wide events: popups opened by our pages, titles, downloads.
        void OnBrowserEvent(string method, JsonElement p)
        {
            switch (method)
            {
                case "Target.targetCreated":
                {
                    // A window opened by one of our pages is not kept: NewWindowRequested carries it.
                    var info = p.GetProperty("targetInfo");
                    // WebView2 opens its own popup window when no NewWindowRequested handler
                    // supplies one. Here, every page opened by one of this environment's pages is
                    // closed at once.
                    if (info.GetProperty("type").GetString() == "page" && info.TryGetProperty("openerId", out var opener)
                        && Pages.ContainsKey(opener.GetString()!))
                        _ = Cdp.Call("Target.closeTarget", new { targetId = info.GetProperty("targetId").GetString() }).ContinueWith(t => _ = t.Exception);
                    break;
                }
                case "Target.targetInfoChanged":
                {
                    var info = p.GetProperty("targetInfo");
                    if (Pages.TryGetValue(info.GetProperty("targetId").GetString()!, out var page))
                        page.Post(() => page.OnTargetInfo(info.GetProperty("title").GetString() ?? ""));
                    break;
                }
                case "Browser.downloadWillBegin":
                {
                    var frame = p.GetProperty("frameId").GetString()!;
                    var page = Pages.TryGetValue(frame, out var pg) ? pg : Pages.Values.FirstOrDefault(x => x.HasFrame(frame));
                    var guid = p.GetProperty("guid").GetString()!;
                    // A download from a frame that no page of this environment owns is cancelled,
                    // with no event raised.
                    if (page == null) { _ = Cdp.Call("Browser.cancelDownload", new { guid }); break; }
                    var op = new CoreWebView2DownloadOperation(this, guid, p.GetProperty("url").GetString()!, Path.Combine(DownloadFolder, guid)) { Page = page };
                    _downloads[guid] = op;
                    var suggested = p.GetProperty("suggestedFilename").GetString() ?? "download";
                    page.Post(() => page.OnDownloadStarting(op, suggested));
                    break;
                }
                case "Browser.downloadProgress":
                {
                    if (!_downloads.TryGetValue(p.GetProperty("guid").GetString()!, out var op)) break;
                    var state = p.GetProperty("state").GetString();
                    if (state != "inProgress") _downloads.TryRemove(op.Guid, out _);
                    op.Page?.Post(() => op.OnProgress(state!, (long)p.GetProperty("receivedBytes").GetDouble(), (long)p.GetProperty("totalBytes").GetDouble()));
                    break;
                }
            }
        }
    }

    /// <summary>One DevTools websocket. Calls are matched by id; events go to their session's handler.</summary>
    sealed class Cdp
    {
        readonly ClientWebSocket _ws = new();
        readonly SemaphoreSlim _sending = new(1, 1);
        readonly ConcurrentDictionary<int, (string method, TaskCompletionSource<JsonElement> done)> _calls = new();
        internal readonly ConcurrentDictionary<string, Action<string, JsonElement>> Sessions = new();
        internal Action<string, JsonElement>? BrowserEvent;
        int _nextId;
        static readonly bool Trace = System.Environment.GetEnvironmentVariable("WEBVIEW2_TRACE") == "1";

        public static async Task<Cdp> ConnectAsync(Uri uri)
        {
            var cdp = new Cdp();
            await cdp._ws.ConnectAsync(uri, CancellationToken.None);
            var t = new Thread(cdp.Receive) { IsBackground = true, Name = "devtools" };
            t.Start();
            return cdp;
        }

        /// <summary>Sends a method with parameters (an object serialized to JSON, or JSON text) and gives its result.</summary>
        public async Task<JsonElement> Call(string method, object? parameters = null, string? session = null)
        {
            var id = Interlocked.Increment(ref _nextId);
            var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = (method, done);
            var json = parameters == null ? "{}" : parameters as string ?? JsonSerializer.Serialize(parameters);
            var text = "{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method) + ",\"params\":" + json
                + (session == null ? "" : ",\"sessionId\":" + JsonSerializer.Serialize(session)) + "}";
            var bytes = Encoding.UTF8.GetBytes(text);
            await _sending.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) { _calls.TryRemove(id, out _); done.TrySetException(e); }
            finally { _sending.Release(); }
            return await done.Task;
        }

        void Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var r = _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JsonElement root;
                    using (var doc = JsonDocument.Parse(message.ToArray())) root = doc.RootElement.Clone();
                    message.SetLength(0);
                    Dispatch(root);
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e) { Console.Error.WriteLine("[webview2] devtools connection: " + e.Message); }
            foreach (var c in _calls.Values) c.done.TrySetException(new InvalidOperationException("The browser connection closed."));
        }

        void Dispatch(JsonElement root)
        {
            if (root.TryGetProperty("id", out var idp))
            {
                if (!_calls.TryRemove(idp.GetInt32(), out var call)) return;
                if (root.TryGetProperty("error", out var err))
                    call.done.TrySetException(new InvalidOperationException(call.method + ": " + err.GetProperty("message").GetString()));
                else call.done.TrySetResult(root.GetProperty("result"));
                return;
            }
            var method = root.GetProperty("method").GetString()!;
            if (Trace && method != "Page.screencastFrame") Console.Error.WriteLine("[cdp] " + root.GetRawText().Substring(0, Math.Min(300, root.GetRawText().Length)));
            var p = root.TryGetProperty("params", out var pp) ? pp : default;
            try
            {
                if (root.TryGetProperty("sessionId", out var s))
                { if (Sessions.TryGetValue(s.GetString()!, out var handler)) handler(method, p); }
                else BrowserEvent?.Invoke(method, p);
            }
            catch (Exception e) { Console.Error.WriteLine("[webview2] " + method + ": " + e); }
        }
    }
}
