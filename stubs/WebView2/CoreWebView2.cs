// Stand-in for Microsoft Edge WebView2 (not the real package): one Chromium page target driven
// over the DevTools protocol. Its events are raised on the thread that created it (the UI thread);
// a handler that throws is logged and the later handlers still run.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        const string PostBinding = "__webviewPostMessage", PermissionBinding = "__webviewPermission", TitleBinding = "__webviewTitle";
        // Document-start script: window.chrome.webview.postMessage, and media requests asked of the host.
        const string BridgeScript = @"(function(){
  var post = window." + PostBinding + @", ask = window." + PermissionBinding + @", titled = window." + TitleBinding + @";
  try { delete window." + PostBinding + @"; delete window." + PermissionBinding + @"; delete window." + TitleBinding + @"; } catch (e) {}
  if (window.top === window && titled) {
    var last = null, report = function(){ if (document.title !== last) { last = document.title; titled(last); } };
    new MutationObserver(report).observe(document, { subtree: true, childList: true, characterData: true });
  }
  window.chrome = window.chrome || {};
  if (!window.chrome.webview) window.chrome.webview = {
    postMessage: function(m){ var s = JSON.stringify(m); post(s === undefined ? 'null' : s); },
    addEventListener: function(){}, removeEventListener: function(){}
  };
  var md = navigator.mediaDevices; if (!md || !md.getUserMedia || !ask) return;
  var original = md.getUserMedia.bind(md), waits = {}, n = 0;
  Object.defineProperty(window, '__webviewPermissionDone', { value: function(id, ok){ var w = waits[id]; delete waits[id]; if (w) w(ok); } });
  md.getUserMedia = function(c){
    c = c || {}; var id = ++n;
    return new Promise(function(res){ waits[id] = res; ask(JSON.stringify({ id: id, audio: !!c.audio, video: !!c.video })); })
      .then(function(ok){ if (!ok) throw new DOMException('Permission denied', 'NotAllowedError'); return original(c); });
  };
})();";

        sealed class Nav
        {
            public ulong Id; public string Uri = ""; public string? NetworkId;
            public bool User, Committed, Done, Held;
            public CoreWebView2NavigationKind Kind;
        }

        internal readonly CoreWebView2Environment Env;
        internal readonly string TargetId;
        readonly SynchronizationContext? _ui;
        string _session = "", _mainFrame = "";
        ulong _lastNavId;
        readonly Dictionary<string, Nav> _navs = new();
        Nav? _latest, _committed, _resume;
        CoreWebView2NavigationKind? _pendingKind;
        bool _ignoringCertificates;
        string? _pendingOwn;   // the address of a navigation the host started, until its request shows
        (string Url, string Reason, DateTime At)? _requested;
        string? _startedType;
        Nav? _downloadNav;
        readonly HashSet<string> _responded = new();
        string _pageTitle = "", _targetTitle = "";
        readonly Dictionary<string, (string Mime, string Disposition)> _responses = new();
        readonly HashSet<string> _frames = new();
        internal DateTime LastInput;
        (int, int)? _cast;
        internal Action<byte[]>? Frame;

        CoreWebView2(CoreWebView2Environment env, string targetId, SynchronizationContext? ui)
        {
            Env = env; TargetId = targetId; _ui = ui;
            Settings = new CoreWebView2Settings(this, env.DefaultUserAgent);
            CookieManager = new CoreWebView2CookieManager(this);
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env, SynchronizationContext? ui)
        {
            var target = await env.Cdp.Call("Target.createTarget", new { url = "about:blank" });
            var page = new CoreWebView2(env, target.GetProperty("targetId").GetString()!, ui);
            var attached = await env.Cdp.Call("Target.attachToTarget", new { targetId = page.TargetId, flatten = true });
            page._session = attached.GetProperty("sessionId").GetString()!;
            env.Cdp.Sessions[page._session] = page.OnEvent;
            env.Pages[page.TargetId] = page;
            var tree = await page.Call("Page.getFrameTree");
            page._mainFrame = tree.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
            await page.Call("Page.enable");
            await page.Call("Network.enable");
            await page.Call("Runtime.enable");
            await page.Call("Runtime.addBinding", new { name = PostBinding });
            await page.Call("Runtime.addBinding", new { name = PermissionBinding });
            await page.Call("Runtime.addBinding", new { name = TitleBinding });
            await page.Call("Page.addScriptToEvaluateOnNewDocument", new { source = BridgeScript });
            await page.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } } });
            await page.Call("Emulation.setFocusEmulationEnabled", new { enabled = true });
            await page.Call("Emulation.setUserAgentOverride", new { userAgent = env.DefaultUserAgent });
            page.ApplyColorScheme();
            return page;
        }

        public CoreWebView2Settings Settings { get; }
        public CoreWebView2Profile Profile => Env.Profile;
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<object>? HistoryChanged;
        public event EventHandler<object>? DocumentTitleChanged;

        // ---- calls --------------------------------------------------------------------------

        internal async Task<JsonElement> Call(string method, object? parameters = null)
        {
            // While a navigation swaps the page's frame host, the page briefly answers "Not attached".
            for (int attempt = 0; ; attempt++)
            {
                try { return await Env.Cdp.Call(method, parameters, _session); }
                catch (InvalidOperationException e) when (attempt < 5 && e.Message.Contains("Not attached to an active page"))
                { await Task.Delay(100); }
            }
        }

        internal void Send(string method, object? parameters = null) =>
            Call(method, parameters).ContinueWith(t => Console.Error.WriteLine("[webview2] " + t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);

        internal void Post(Action action)
        {
            void Run() { try { action(); } catch (Exception e) { Console.Error.WriteLine("[webview2] " + e); } }
            if (_ui != null) _ui.Post(_ => Run(), null); else ThreadPool.QueueUserWorkItem(_ => Run());
        }

        static void Watch(Task t) => t.ContinueWith(x => Console.Error.WriteLine("[webview2] " + x.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>Raises an event handler by handler, so one that throws does not stop the rest.</summary>
        internal void Raise<T>(EventHandler<T>? handlers, object sender, T args)
        {
            if (handlers == null) return;
            foreach (EventHandler<T> h in handlers.GetInvocationList())
                try { h(sender, args); }
                catch (Exception e) { Console.Error.WriteLine("[webview2] event handler failed: " + e); }
        }

        // ---- navigation ---------------------------------------------------------------------

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var u)) throw new ArgumentException("The URI is not valid: " + uri, nameof(uri));
            Go(u.Scheme, uri, CoreWebView2NavigationKind.NewDocument, () => Send("Page.navigate", new { url = uri }));
        }

        public void NavigateToString(string htmlContent) =>
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent ?? "")));

        public void Reload() =>
            Go(System.Uri.TryCreate(Source, UriKind.Absolute, out var u) ? u.Scheme : "", Source, CoreWebView2NavigationKind.Reload, () => Send("Page.reload"));

        public void GoBack() => Watch(HistoryStepAsync(-1));
        public void GoForward() => Watch(HistoryStepAsync(1));

        async Task HistoryStepAsync(int step)
        {
            var h = await Call("Page.getNavigationHistory");
            var entries = h.GetProperty("entries");
            var i = h.GetProperty("currentIndex").GetInt32() + step;
            if (i < 0 || i >= entries.GetArrayLength()) return;
            var url = entries[i].GetProperty("url").GetString()!;
            var id = entries[i].GetProperty("id").GetInt32();
            Go(System.Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Scheme : "", url, CoreWebView2NavigationKind.BackOrForward,
                () => Send("Page.navigateToHistoryEntry", new { entryId = id }));
        }

        // A navigation the host starts. Network ones are announced when Chromium's request pauses
        // (with its real headers); others (data:, about:) are announced here.
        void Go(string scheme, string uri, CoreWebView2NavigationKind kind, Action start)
        {
            _pendingOwn = uri; _pendingKind = kind;
            if (scheme is "http" or "https") { start(); return; }
            _pendingOwn = null; _pendingKind = null;
            var nav = new Nav { Id = ++_lastNavId, Uri = uri, Kind = kind };
            var args = new CoreWebView2NavigationStartingEventArgs(uri, nav.Id, false, false, kind, new CoreWebView2HttpRequestHeaders(default));
            _latest = nav;
            Raise(NavigationStarting, this, args);
            if (args.Cancel) { nav.Done = true; Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled, nav.Id)); return; }
            start();
        }

        static bool SameAddress(string? a, string b) =>
            a != null && System.Uri.TryCreate(a, UriKind.Absolute, out var x) && System.Uri.TryCreate(b, UriKind.Absolute, out var y) && x == y;

        async Task OnRequestPausedAsync(JsonElement p)
        {
            var requestId = p.GetProperty("requestId").GetString();
            if (p.GetProperty("frameId").GetString() != _mainFrame || p.GetProperty("resourceType").GetString() != "Document")
            { await Call("Fetch.continueRequest", new { requestId }); return; }
            var request = p.GetProperty("request");
            var url = request.GetProperty("url").GetString() + (request.TryGetProperty("urlFragment", out var f) ? f.GetString() : "");
            var networkId = p.TryGetProperty("networkId", out var n) ? n.GetString() : null;
            if (_resume != null)
            {
                // The navigation a certificate decision let through, restarted under the same id.
                var resumed = _resume; _resume = null; resumed.Held = false;
                resumed.NetworkId = networkId; if (networkId != null) _navs[networkId] = resumed;
                await IgnoreCertificateErrors(true);
                await Call("Fetch.continueRequest", new { requestId });
                return;
            }
            Nav? nav = null;
            bool redirected = networkId != null && _navs.TryGetValue(networkId, out nav) && !nav.Done;
            if (!redirected)
            {
                var requested = _requested is { } r && (DateTime.UtcNow - r.At).TotalSeconds < 5 ? r.Reason : "";
                nav = new Nav
                {
                    Id = ++_lastNavId,
                    Kind = _pendingKind ?? (requested == "reload" || _startedType is "reload" or "reloadBypassingCache" ? CoreWebView2NavigationKind.Reload
                        : _startedType is "historyDifferentDocument" or "historySameDocument" or "restore" or "restoreWithPost" ? CoreWebView2NavigationKind.BackOrForward
                        : CoreWebView2NavigationKind.NewDocument),
                    // A page's own navigation that overtakes the host's still counts as the user's.
                    User = !SameAddress(_pendingOwn, url) && (requested is "anchorClick" or "formSubmissionGet" or "formSubmissionPost"
                        || requested == "scriptInitiated" && (DateTime.UtcNow - LastInput).TotalSeconds < 1),
                };
                _pendingOwn = null; _pendingKind = null; _requested = null; _startedType = null;
            }
            nav!.Uri = url;
            _latest = nav;
            var args = new CoreWebView2NavigationStartingEventArgs(url, nav.Id, redirected, nav.User, nav.Kind,
                new CoreWebView2HttpRequestHeaders(request.GetProperty("headers")));
            Raise(NavigationStarting, this, args);
            if (args.Cancel)
            {
                if (networkId != null) _navs.Remove(networkId);
                nav.Done = true;
                await Call("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled, nav.Id));
                return;
            }
            nav.NetworkId = networkId;
            if (networkId != null) _navs[networkId] = nav;
            await IgnoreCertificateErrors(System.Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https"
                && Env.AllowedOrigins.Any(a => a.StartsWith(u.Authority + " ", StringComparison.Ordinal))
                && Env.AllowedOrigins.Contains(Allowance(u, await Task.Run(() => ServerCertificate(u.Host, u.Port)))));
            await Call("Fetch.continueRequest", new { requestId });
        }

        // Chromium's certificate override is per page: on while the page's navigation goes to an
        // origin answered AlwaysAllow for the certificate it shows now (or one just let through), off otherwise.
        async Task IgnoreCertificateErrors(bool ignore)
        {
            if (ignore == _ignoringCertificates) return;
            _ignoringCertificates = ignore;
            await Call("Security.setIgnoreCertificateErrors", new { ignore });
        }

        void OnCommitted(JsonElement frame)
        {
            // An error page keeps the address that failed, as WebView2's Source does.
            Source = frame.TryGetProperty("unreachableUrl", out var failed) ? failed.GetString()!
                : frame.GetProperty("url").GetString() + (frame.TryGetProperty("urlFragment", out var f) ? f.GetString() : "");
            _pageTitle = "";
            var loader = frame.GetProperty("loaderId").GetString()!;
            var nav = _navs.TryGetValue(loader, out var n) ? n : _latest is { NetworkId: null, Committed: false } l ? l : null;
            if (nav != null) { nav.Committed = true; _committed = nav; }
            Watch(HistoryAsync());
        }

        void OnLoaded()
        {
            // A loaded page is painted again: the last screencast frame may show the page before.
            if (_cast != null) Repaint();
            if (_committed is not { Done: false, Held: false } nav) return;
            nav.Done = true;
            if (nav.NetworkId != null) { _navs.Remove(nav.NetworkId); _responded.Remove(nav.NetworkId); }
            Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown, nav.Id));
        }

        void OnLoadingFailed(string requestId, string error)
        {
            if (!_navs.TryGetValue(requestId, out var nav) || nav.Done || nav.Held) return;
            _navs.Remove(requestId);
            var status = MapError(error);
            if (error == "net::ERR_ABORTED" && _responded.Remove(requestId))
            {
                // A response that ends the navigation without a page is a download: its
                // DownloadStarting comes first.
                nav.Held = true; _downloadNav = nav;
                Watch(Task.Delay(1000).ContinueWith(_ => Post(() => EndDownloadNavigation(nav)), TaskScheduler.Default));
                return;
            }
            if (error.StartsWith("net::ERR_CERT_", StringComparison.Ordinal) || error == "net::ERR_SSL_CLIENT_AUTH_CERT_NEEDED")
            { nav.Held = true; Watch(CertificateErrorAsync(nav, status)); return; }
            nav.Done = true;
            Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(false, status, nav.Id));
        }

        void EndDownloadNavigation(Nav nav)
        {
            if (nav.Done) return;
            nav.Done = true;
            if (_downloadNav == nav) _downloadNav = null;
            Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.ConnectionAborted, nav.Id));
        }

        async Task HistoryAsync()
        {
            var h = await Call("Page.getNavigationHistory");
            var i = h.GetProperty("currentIndex").GetInt32();
            CanGoBack = i > 0;
            CanGoForward = i < h.GetProperty("entries").GetArrayLength() - 1;
            Raise(HistoryChanged, this, null!);
        }

        // The document's own title, or Chromium's (its address) when the document has none.
        internal void OnTargetInfo(string targetTitle)
        {
            _targetTitle = targetTitle;
            var title = _pageTitle.Length > 0 ? _pageTitle : targetTitle;
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            Raise(DocumentTitleChanged, this, null!);
        }

        static CoreWebView2WebErrorStatus MapError(string error) => error.Replace("net::", "") switch
        {
            "ERR_CERT_COMMON_NAME_INVALID" => CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect,
            "ERR_CERT_DATE_INVALID" => CoreWebView2WebErrorStatus.CertificateExpired,
            "ERR_CERT_REVOKED" => CoreWebView2WebErrorStatus.CertificateRevoked,
            "ERR_BAD_SSL_CLIENT_AUTH_CERT" or "ERR_SSL_CLIENT_AUTH_CERT_NEEDED" => CoreWebView2WebErrorStatus.ClientCertificateContainsErrors,
            var e when e.StartsWith("ERR_CERT_", StringComparison.Ordinal) => CoreWebView2WebErrorStatus.CertificateIsInvalid,
            "ERR_CONNECTION_REFUSED" or "ERR_CONNECTION_FAILED" => CoreWebView2WebErrorStatus.CannotConnect,
            "ERR_NAME_NOT_RESOLVED" or "ERR_NAME_RESOLUTION_FAILED" => CoreWebView2WebErrorStatus.HostNameNotResolved,
            "ERR_TIMED_OUT" or "ERR_CONNECTION_TIMED_OUT" => CoreWebView2WebErrorStatus.Timeout,
            "ERR_CONNECTION_RESET" or "ERR_CONNECTION_CLOSED" => CoreWebView2WebErrorStatus.ConnectionReset,
            "ERR_INTERNET_DISCONNECTED" or "ERR_NETWORK_CHANGED" => CoreWebView2WebErrorStatus.Disconnected,
            "ERR_ABORTED" or "ERR_CONNECTION_ABORTED" => CoreWebView2WebErrorStatus.ConnectionAborted,
            "ERR_ADDRESS_UNREACHABLE" or "ERR_NETWORK_ACCESS_DENIED" => CoreWebView2WebErrorStatus.ServerUnreachable,
            "ERR_EMPTY_RESPONSE" or "ERR_INVALID_RESPONSE" or "ERR_INVALID_HTTP_RESPONSE" => CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse,
            "ERR_TOO_MANY_REDIRECTS" or "ERR_UNSAFE_REDIRECT" or "ERR_INVALID_REDIRECT" => CoreWebView2WebErrorStatus.RedirectFailed,
            "ERR_INVALID_AUTH_CREDENTIALS" => CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired,
            "ERR_PROXY_AUTH_REQUESTED" or "ERR_PROXY_AUTH_UNSUPPORTED" => CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired,
            _ => CoreWebView2WebErrorStatus.UnexpectedError,
        };

        // ---- certificates -------------------------------------------------------------------

        async Task CertificateErrorAsync(Nav nav, CoreWebView2WebErrorStatus status)
        {
            var uri = new Uri(nav.Uri);
            // Chromium's protocol no longer hands out the failing certificate: fetch it from the server.
            var der = await Task.Run(() => ServerCertificate(uri.Host, uri.Port));
            var args = new CoreWebView2ServerCertificateErrorDetectedEventArgs(nav.Uri, status, der == null ? null : new CoreWebView2Certificate(der));
            var clears = Env.Clears;
            Raise(ServerCertificateErrorDetected, this, args);
            await args.Settled;
            if (args.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow && _latest == nav)
            {
                if (Env.Clears == clears) Env.AllowedOrigins.Add(Allowance(uri, der));
                _resume = nav;
                // Chromium drops (ERR_ABORTED) a navigation started while the failed one still commits its error page.
                while ((await Call("Page.navigate", new { url = nav.Uri })).TryGetProperty("errorText", out _) && _resume == nav)
                    await Task.Delay(100);
                return;
            }
            nav.Done = true;
            Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs(false, status, nav.Id));
        }

        static string Allowance(Uri uri, byte[]? der) => uri.Authority + " " + (der == null ? "" : Convert.ToBase64String(der));

        static byte[]? ServerCertificate(string host, int port)
        {
            byte[]? der = null;
            try
            {
                using var tcp = new TcpClient();
                if (!tcp.ConnectAsync(host, port).Wait(5000)) return null;
                using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => { der = cert?.GetRawCertData(); return true; });
                ssl.AuthenticateAsClient(host);
            }
            catch (Exception e) { if (der == null) Console.Error.WriteLine("[webview2] certificate of " + host + ":" + port + ": " + e.Message); }
            return der;
        }

        public Task ClearServerCertificateErrorActionsAsync()
        {
            Env.AllowedOrigins.Clear();
            Env.Clears++;
            return Task.CompletedTask;
        }

        // ---- scripts ------------------------------------------------------------------------

        public async Task<string> ExecuteScriptAsync(string javaScript) => (await ExecuteScriptWithResultAsync(javaScript)).ResultAsJson;

        public async Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            if (r.TryGetProperty("exceptionDetails", out var details))
                return new CoreWebView2ExecuteScriptResult(false, "null", new CoreWebView2ScriptException(ExceptionMessage(details)));
            var result = r.GetProperty("result");
            return new CoreWebView2ExecuteScriptResult(true, result.TryGetProperty("value", out var v) ? v.GetRawText() : "null", null);
        }

        static string ExceptionMessage(JsonElement details)
        {
            if (details.TryGetProperty("exception", out var ex))
            {
                if (ex.TryGetProperty("value", out var v)) return v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
                if (ex.TryGetProperty("description", out var d))
                {
                    var line = d.GetString()!.Split('\n')[0];
                    var colon = line.IndexOf(": ", StringComparison.Ordinal);
                    return colon > 0 && ex.TryGetProperty("className", out _) ? line.Substring(colon + 2) : line;
                }
            }
            return details.TryGetProperty("text", out var t) ? t.GetString()! : "script failed";
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            (await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })).GetProperty("identifier").GetString()!;

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
            (await Call(methodName, string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson)).GetRawText();

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Call("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png" });
            var bytes = Convert.FromBase64String(r.GetProperty("data").GetString()!);
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        internal void ApplyColorScheme()
        {
            var value = Profile.PreferredColorScheme switch { CoreWebView2PreferredColorScheme.Dark => "dark", CoreWebView2PreferredColorScheme.Light => "light", _ => "" };
            Send("Emulation.setEmulatedMedia", new { features = new[] { new { name = "prefers-color-scheme", value } } });
        }

        // ---- the control's side: size, zoom, painting, input --------------------------------

        /// <summary>Lays the page out at the control's size divided by the zoom, so it reflows as in browser zoom;
        /// the control scales the CSS pixels' frames to its size.</summary>
        internal void SetViewport(int width, int height, double zoom, bool paint)
        {
            width = Math.Max(width, 1); height = Math.Max(height, 1);
            Send("Emulation.setDeviceMetricsOverride", new
            {
                width = (int)Math.Max(1, Math.Round(width / zoom)), height = (int)Math.Max(1, Math.Round(height / zoom)),
                deviceScaleFactor = 1, mobile = false,
            });
            var cast = paint ? (width, height) : ((int, int)?)null;
            if (cast == _cast) return;
            if (_cast != null) Send("Page.stopScreencast");
            _cast = cast;
            if (paint) Send("Page.startScreencast", new { format = "jpeg", quality = 90, maxWidth = width, maxHeight = height, everyNthFrame = 1 });
        }

        internal void Input(string method, object parameters)
        {
            if (method == "Input.dispatchKeyEvent" || parameters.GetType().GetProperty("type")?.GetValue(parameters) as string == "mousePressed")
                LastInput = DateTime.UtcNow;
            Send(method, parameters);
        }

        /// <summary>A Ctrl/Alt shortcut given to the page as a script event, so Chromium's own
        /// accelerators (zoom, close, new window) never see it. True when the page took it.</summary>
        internal async Task<bool> ShortcutAsync(string type, string key, int modifiers)
        {
            LastInput = DateTime.UtcNow;
            var init = JsonSerializer.Serialize(new { key, altKey = (modifiers & 1) != 0, ctrlKey = (modifiers & 2) != 0, shiftKey = (modifiers & 8) != 0, bubbles = true, cancelable = true, composed = true });
            var r = await ExecuteScriptAsync("(function(){ var t = document.activeElement || document.body || document.documentElement; if (!t) return false;"
                + " return !t.dispatchEvent(new KeyboardEvent(" + JsonSerializer.Serialize(type) + ", " + init + ")); })()");
            return r == "true";
        }

        int _capturing;   // 0 idle, 1 capturing, 2 capturing and asked again

        void Repaint()
        {
            if (Interlocked.Increment(ref _capturing) > 1) { Interlocked.Exchange(ref _capturing, 2); return; }
            Watch(CaptureFrameAsync());
        }

        async Task CaptureFrameAsync()
        {
            do
            {
                Interlocked.Exchange(ref _capturing, 1);
                var shot = Call("Page.captureScreenshot", new { format = "jpeg", quality = 90 });
                // A capture asked while a navigation swaps the page's renderer is never answered: ask again.
                if (await Task.WhenAny(shot, Task.Delay(2000)) != shot) { Interlocked.Exchange(ref _capturing, 2); continue; }
                var jpeg = Convert.FromBase64String((await shot).GetProperty("data").GetString()!);
                Post(() => Frame?.Invoke(jpeg));
            } while (Interlocked.CompareExchange(ref _capturing, 0, 1) != 1);
        }

        internal bool HasFrame(string frameId) => _frames.Contains(frameId);

        internal void Close()
        {
            Env.Pages.TryRemove(TargetId, out _);
            Env.Cdp.Sessions.TryRemove(_session, out _);
            _ = Env.Cdp.Call("Target.closeTarget", new { targetId = TargetId }).ContinueWith(t => _ = t.Exception);
        }

        // ---- events from the page -----------------------------------------------------------

        void OnEvent(string method, JsonElement p)
        {
            if (method == "Page.screencastFrame")
            {
                Send("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
                var jpeg = Convert.FromBase64String(p.GetProperty("data").GetString()!);
                Post(() => Frame?.Invoke(jpeg));
                return;
            }
            Post(() => Handle(method, p));
        }

        void Handle(string method, JsonElement p)
        {
            switch (method)
            {
                case "Fetch.requestPaused": Watch(OnRequestPausedAsync(p)); break;
                case "Page.frameRequestedNavigation":
                    if (p.GetProperty("frameId").GetString() == _mainFrame && p.GetProperty("disposition").GetString() == "currentTab")
                        _requested = (p.GetProperty("url").GetString()!, p.GetProperty("reason").GetString()!, DateTime.UtcNow);
                    break;
                case "Page.frameStartedNavigating":
                    if (p.GetProperty("frameId").GetString() == _mainFrame) _startedType = p.GetProperty("navigationType").GetString();
                    break;
                case "Page.frameAttached": _frames.Add(p.GetProperty("frameId").GetString()!); break;
                case "Page.frameNavigated":
                {
                    var frame = p.GetProperty("frame");
                    _frames.Add(frame.GetProperty("id").GetString()!);
                    if (frame.GetProperty("id").GetString() == _mainFrame) OnCommitted(frame);
                    break;
                }
                case "Page.navigatedWithinDocument":
                    if (p.GetProperty("frameId").GetString() != _mainFrame) break;
                    Source = p.GetProperty("url").GetString()!;
                    Watch(HistoryAsync());
                    break;
                case "Page.loadEventFired": OnLoaded(); break;
                case "Network.loadingFailed":
                    OnLoadingFailed(p.GetProperty("requestId").GetString()!, p.GetProperty("errorText").GetString() ?? "");
                    break;
                case "Network.responseReceived":
                {
                    var response = p.GetProperty("response");
                    if (p.GetProperty("type").GetString() == "Document" && _navs.ContainsKey(p.GetProperty("requestId").GetString()!))
                        _responded.Add(p.GetProperty("requestId").GetString()!);
                    var disposition = response.GetProperty("headers").EnumerateObject()
                        .FirstOrDefault(h => h.Name.Equals("content-disposition", StringComparison.OrdinalIgnoreCase));
                    if (_responses.Count > 50) _responses.Clear();
                    _responses[response.GetProperty("url").GetString()!] = (response.GetProperty("mimeType").GetString() ?? "",
                        disposition.Value.ValueKind == JsonValueKind.String ? disposition.Value.GetString()! : "");
                    break;
                }
                case "Page.windowOpen":
                    Raise(NewWindowRequested, this, new CoreWebView2NewWindowRequestedEventArgs(p.GetProperty("url").GetString()!, p.GetProperty("userGesture").GetBoolean()));
                    break;
                case "Page.javascriptDialogOpening": OnDialog(p); break;
                case "Runtime.bindingCalled":
                {
                    var payload = p.GetProperty("payload").GetString()!;
                    var name = p.GetProperty("name").GetString();
                    if (name == PostBinding) Raise(WebMessageReceived, this, new CoreWebView2WebMessageReceivedEventArgs(Source, payload));
                    else if (name == TitleBinding) { _pageTitle = payload; OnTargetInfo(_targetTitle); }
                    else if (name == PermissionBinding) Watch(OnPermissionAsync(payload, p.GetProperty("executionContextId").GetInt32()));
                    break;
                }
            }
        }

        void OnDialog(JsonElement p)
        {
            // In this stub, the ScriptDialogOpening args are built from nothing, so the dialog's
            // message, kind and default text never reach the handler. WebView2's args carry all
            // three.
            bool accept;
            if (!Settings.AreDefaultScriptDialogsEnabled)
            {
                var args = new CoreWebView2ScriptDialogOpeningEventArgs();
                Raise(ScriptDialogOpening, this, args);
                accept = args.Accepted;
            }
            else
            {
                var type = p.GetProperty("type").GetString();
                // A prompt also gets a plain OK/Cancel box here, with no text field, and no prompt
                // text is sent back. WebView2's own prompt dialog asks for text.
                accept = System.Windows.Forms.MessageBox.Show(p.GetProperty("message").GetString(), Source,
                    type == "alert" ? System.Windows.Forms.MessageBoxButtons.OK : System.Windows.Forms.MessageBoxButtons.OKCancel)
                    == System.Windows.Forms.DialogResult.OK;
            }
            Send("Page.handleJavaScriptDialog", new { accept });
        }

        async Task OnPermissionAsync(string payload, int contextId)
        {
            using var doc = JsonDocument.Parse(payload);
            var id = doc.RootElement.GetProperty("id").GetInt32();
            var origin = System.Uri.TryCreate(Source, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : "";
            bool ok = true;
            // Only microphone and camera requests, which come through the bridge's getUserMedia
            // wrapper, raise PermissionRequested in this stub. WebView2 also raises it for other
            // kinds, such as geolocation and notifications.
            foreach (var (asked, kind, name) in new[] { ("audio", CoreWebView2PermissionKind.Microphone, "audioCapture"), ("video", CoreWebView2PermissionKind.Camera, "videoCapture") })
            {
                if (!doc.RootElement.GetProperty(asked).GetBoolean()) continue;
                var args = new CoreWebView2PermissionRequestedEventArgs(Source, kind, (DateTime.UtcNow - LastInput).TotalSeconds < 5);
                Raise(PermissionRequested, this, args);
                await args.Settled;
                if (args.State == CoreWebView2PermissionState.Default) continue;
                ok &= args.State == CoreWebView2PermissionState.Allow;
                await Env.Cdp.Call("Browser.setPermission", new
                {
                    permission = new { name }, origin, setting = args.State == CoreWebView2PermissionState.Allow ? "granted" : "denied",
                });
            }
            await Call("Runtime.evaluate", new { expression = "window.__webviewPermissionDone(" + id + "," + (ok ? "true" : "false") + ")", contextId });
        }

        internal void OnDownloadStarting(CoreWebView2DownloadOperation op, string suggested) => Watch(DownloadStartingAsync(op, suggested));

        async Task DownloadStartingAsync(CoreWebView2DownloadOperation op, string suggested)
        {
            if (_responses.TryGetValue(op.Uri, out var r)) { op.MimeType = r.Mime; op.ContentDisposition = r.Disposition; }
            var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var args = new CoreWebView2DownloadStartingEventArgs(op, Path.Combine(folder, suggested));
            Raise(DownloadStarting, this, args);
            if (_downloadNav != null) EndDownloadNavigation(_downloadNav);
            await args.Settled;
            op.ResultFilePath = args.ResultFilePath;
            op.Accepted = true;
            if (args.Cancel) { op.Cancelled = true; op.Cancel(); }
            op.Finish();
        }
    }
}
