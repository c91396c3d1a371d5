// Stand-in for Microsoft Edge WebView2 (not the real package): the enums, settings and event
// arguments the app uses, backed by the Chromium page of CoreWebView2.cs.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, FileAccessDenied, FileNoSpace, FileNameTooLong, FileTooLarge, FileMalicious, FileTransientError, FileBlockedByPolicy, FileSecurityCheckFailed, FileTooShort, FileHashMismatch, NetworkFailed, NetworkTimeout, NetworkDisconnected, NetworkServerDown, NetworkInvalidRequest, ServerFailed, ServerNoRange, ServerBadContent, ServerUnauthorized, ServerCertificateProblem, ServerForbidden, ServerUnexpectedResponse, ServerContentLengthMismatch, ServerCrossOriginRedirect, UserCanceled, UserShutdown, UserPaused, DownloadProcessCrashed }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2NavigationKind { Reload, BackOrForward, NewDocument }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired }

    /// <summary>Held privately by the WinForms control; IsVisible starts and stops the page's painting.</summary>
    public class CoreWebView2Controller
    {
        internal Action? VisibilityChanged;
        bool _visible;
        public bool IsVisible { get => _visible; set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); } }
    }

    /// <summary>Held by an event's handler to finish it later; disposing it completes it.</summary>
    public class CoreWebView2Deferral : IDisposable
    {
        internal readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Complete() => Done.TrySetResult(true);
        public void Dispose() => Complete();
    }

    /// <summary>Event arguments that can be deferred.</summary>
    public abstract class CoreWebView2DeferrableEventArgs : EventArgs
    {
        CoreWebView2Deferral? _deferral;
        public CoreWebView2Deferral GetDeferral() => _deferral ??= new CoreWebView2Deferral();
        internal Task Settled => _deferral?.Done.Task ?? Task.CompletedTask;
    }

    public class CoreWebView2Settings
    {
        readonly CoreWebView2 _page;
        string _userAgent;
        internal CoreWebView2Settings(CoreWebView2 page, string userAgent) { _page = page; _userAgent = userAgent; }
        /// <summary>
        /// These four settings only store their value here. In WebView2 they take effect; for
        /// example, false AreDevToolsEnabled blocks DevTools.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public string UserAgent
        {
            get => _userAgent;
            set { _userAgent = value ?? ""; _page.Send("Emulation.setUserAgentOverride", new { userAgent = _userAgent }); }
        }
    }

    /// <summary>The environment's profile: its colour scheme applies to every page.</summary>
    public class CoreWebView2Profile
    {
        readonly CoreWebView2Environment _env;
        CoreWebView2PreferredColorScheme _scheme;
        internal CoreWebView2Profile(CoreWebView2Environment env) => _env = env;
        public CoreWebView2PreferredColorScheme PreferredColorScheme
        {
            get => _scheme;
            set { _scheme = value; foreach (var page in _env.Pages.Values) page.ApplyColorScheme(); }
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(JsonElement headers)
        {
            if (headers.ValueKind == JsonValueKind.Object)
                foreach (var h in headers.EnumerateObject()) _headers[h.Name] = h.Value.GetString() ?? "";
        }
        public string GetHeader(string name) => _headers.TryGetValue(name, out var v) ? v : throw new ArgumentException("No header " + name);
        public bool Contains(string name) => _headers.ContainsKey(name);
    }

    /// <summary>
    /// Only Name and Value are public and read-only. WebView2's cookie also exposes Domain, Path,
    /// Expires, IsSecure, IsHttpOnly, SameSite and IsSession, and lets Value be set.
    /// </summary>
    public class CoreWebView2Cookie
    {
        internal string Domain = "", Path = "/";
        internal bool Secure, HttpOnly;
        internal double? Expires;
        internal CoreWebView2Cookie(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class CoreWebView2CookieManager
    {
        readonly CoreWebView2 _page;
        internal CoreWebView2CookieManager(CoreWebView2 page) => _page = page;

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var r = await _page.Call("Network.getCookies", new { urls = new[] { uri } });
            // Cookies read here never carry their expiry, so Expires stays null.
            return r.GetProperty("cookies").EnumerateArray().Select(c => new CoreWebView2Cookie(c.GetProperty("name").GetString()!, c.GetProperty("value").GetString()!)
            {
                Domain = c.GetProperty("domain").GetString()!, Path = c.GetProperty("path").GetString()!,
                Secure = c.GetProperty("secure").GetBoolean(), HttpOnly = c.GetProperty("httpOnly").GetBoolean(),
            }).ToList();
        }

        public CoreWebView2Cookie CreateCookieWithSystemNetCookie(System.Net.Cookie cookie) =>
            new(cookie.Name, cookie.Value)
            {
                Domain = cookie.Domain, Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path,
                Secure = cookie.Secure, HttpOnly = cookie.HttpOnly,
                Expires = cookie.Expires == DateTime.MinValue ? null : (cookie.Expires.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
            };

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            var p = new Dictionary<string, object> { ["name"] = cookie.Name, ["value"] = cookie.Value, ["domain"] = cookie.Domain,
                ["path"] = cookie.Path, ["secure"] = cookie.Secure, ["httpOnly"] = cookie.HttpOnly };
            if (cookie.Expires is { } e) p["expires"] = e;
            _page.Send("Network.setCookie", p);
        }
    }

    /// <summary>
    /// Gives only the PEM text. WebView2's certificate also exposes subject, issuer and validity
    /// dates.
    /// </summary>
    public class CoreWebView2Certificate
    {
        readonly byte[] _der;
        internal CoreWebView2Certificate(byte[] der) => _der = der;
        public string ToPemEncoding() =>
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(_der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n")
            + "\n-----END CERTIFICATE-----\n";
    }

    /// <summary>
    /// Only Message exists. WebView2's script exception also gives a name, line and column numbers,
    /// and ToJson.
    /// </summary>
    public class CoreWebView2ScriptException
    {
        internal CoreWebView2ScriptException(string message) => Message = message;
        public string Message { get; }
    }

    /// <summary>
    /// Unlike WebView2's result, there is no TryGetResultAsString.
    /// </summary>
    public class CoreWebView2ExecuteScriptResult
    {
        internal CoreWebView2ExecuteScriptResult(bool ok, string json, CoreWebView2ScriptException? ex) { Succeeded = ok; ResultAsJson = json; Exception = ex!; }
        public bool Succeeded { get; }
        public string ResultAsJson { get; }
        public CoreWebView2ScriptException Exception { get; }
    }

    /// <summary>
    /// Downloads cannot be paused or resumed here. Pause, Resume, CanResume and EstimatedEndTime,
    /// which WebView2 offers, are not present.
    /// </summary>
    public class CoreWebView2DownloadOperation
    {
        readonly CoreWebView2Environment _env;
        internal readonly string Guid, PartialPath;
        internal CoreWebView2? Page;
        internal bool Accepted, Finished, Cancelled;
        string? _finalState;
        internal CoreWebView2DownloadOperation(CoreWebView2Environment env, string guid, string uri, string partial) { _env = env; Guid = guid; Uri = uri; PartialPath = partial; }
        public string Uri { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public string ResultFilePath { get; internal set; } = "";
        public string ContentDisposition { get; internal set; } = "";
        public string MimeType { get; internal set; } = "";
        public event EventHandler<object>? StateChanged;
        public event EventHandler<object>? BytesReceivedChanged;

        public void Cancel()
        {
            if (State != CoreWebView2DownloadState.InProgress) return;
            _ = _env.Cdp.Call("Browser.cancelDownload", new { guid = Guid }).ContinueWith(t => _ = t.Exception);
        }

        // Progress from Chromium; the final state waits until the handler's deferral has chosen the path.
        internal void OnProgress(string state, long received, long total)
        {
            if (Finished) return;
            if (total > 0) TotalBytesToReceive = (ulong)total;
            if (received != BytesReceived) { BytesReceived = received; Page!.Raise(BytesReceivedChanged, this, null!); }
            if (state == "inProgress") return;
            _finalState = state;
            if (Accepted) Finish();
        }

        internal void Finish()
        {
            if (_finalState == null || Finished) return;
            Finished = true;
            if (_finalState == "completed" && !Cancelled)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath)!);
                    if (File.Exists(ResultFilePath)) File.Delete(ResultFilePath);
                    File.Move(PartialPath, ResultFilePath);
                    State = CoreWebView2DownloadState.Completed;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[webview2] download to " + ResultFilePath + ": " + e.Message);
                    InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
                    State = CoreWebView2DownloadState.Interrupted;
                }
            }
            else
            {
                try { File.Delete(PartialPath); } catch { }
                // Every end other than a completed, uncancelled move reports UserCanceled, even a
                // network or server failure. WebView2 reports the actual interrupt reason.
                InterruptReason = CoreWebView2DownloadInterruptReason.UserCanceled;
                State = CoreWebView2DownloadState.Interrupted;
            }
            Page!.Raise(StateChanged, this, null!);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op, string path) { DownloadOperation = op; ResultFilePath = path; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id, bool redirected, bool user, CoreWebView2NavigationKind kind, CoreWebView2HttpRequestHeaders headers)
        { Uri = uri; NavigationId = id; IsRedirected = redirected; IsUserInitiated = user; NavigationKind = kind; RequestHeaders = headers; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool IsRedirected { get; }
        public bool IsUserInitiated { get; }
        public CoreWebView2NavigationKind NavigationKind { get; }
        public CoreWebView2HttpRequestHeaders RequestHeaders { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status, ulong id) { IsSuccess = ok; WebErrorStatus = status; NavigationId = id; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public ulong NavigationId { get; }
    }

    /// <summary>
    /// There is no NewWindow or GetDeferral, so a handler cannot supply the window. The opened page
    /// is closed by the environment in any case.
    /// </summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string uri, CoreWebView2WebErrorStatus status, CoreWebView2Certificate? cert)
        { RequestUri = uri; ErrorStatus = status; ServerCertificate = cert!; }
        public string RequestUri { get; }
        public CoreWebView2WebErrorStatus ErrorStatus { get; }
        public CoreWebView2Certificate ServerCertificate { get; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2PermissionRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind, bool user) { Uri = uri; PermissionKind = kind; IsUserInitiated = user; }
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public bool IsUserInitiated { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Only Accept is imitated. WebView2's arguments also give the dialog's kind, URI, message,
    /// default and result text, and a deferral.
    /// </summary>
    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal bool Accepted;
        public void Accept() => Accepted = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        public string TryGetWebMessageAsString()
        {
            using var doc = JsonDocument.Parse(WebMessageAsJson);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString()! : throw new ArgumentException("The message is not a string.");
        }
    }
}
