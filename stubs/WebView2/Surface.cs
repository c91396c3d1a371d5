// Placeholder surface of the WebView2 stand-in: signatures only, until the Chromium-backed version replaces this file.
using System.Windows.Forms;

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

    public class CoreWebView2Controller { public bool IsVisible { get; set; } }
    public class CoreWebView2EnvironmentOptions { public string? AdditionalBrowserArguments { get; set; } }
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) => throw new NotImplementedException();
        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => throw new NotImplementedException();
    }
    public class CoreWebView2Deferral : IDisposable { public void Complete() => throw new NotImplementedException(); public void Dispose() { } }
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public string UserAgent { get; set; } = "";
    }
    public class CoreWebView2Profile { public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; } }
    public class CoreWebView2HttpRequestHeaders
    {
        public string GetHeader(string name) => throw new NotImplementedException();
        public bool Contains(string name) => throw new NotImplementedException();
    }
    public class CoreWebView2Cookie { public string Name => throw new NotImplementedException(); public string Value => throw new NotImplementedException(); }
    public class CoreWebView2CookieManager
    {
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) => throw new NotImplementedException();
        public CoreWebView2Cookie CreateCookieWithSystemNetCookie(System.Net.Cookie cookie) => throw new NotImplementedException();
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => throw new NotImplementedException();
    }
    public class CoreWebView2Certificate { public string ToPemEncoding() => throw new NotImplementedException(); }
    public class CoreWebView2ScriptException { public string Message => throw new NotImplementedException(); }
    public class CoreWebView2ExecuteScriptResult
    {
        public bool Succeeded => throw new NotImplementedException();
        public string ResultAsJson => throw new NotImplementedException();
        public CoreWebView2ScriptException Exception => throw new NotImplementedException();
    }
    public class CoreWebView2DownloadOperation
    {
        public string Uri => throw new NotImplementedException();
        public CoreWebView2DownloadState State => throw new NotImplementedException();
        public long BytesReceived => throw new NotImplementedException();
        public ulong? TotalBytesToReceive => throw new NotImplementedException();
        public CoreWebView2DownloadInterruptReason InterruptReason => throw new NotImplementedException();
        public string ResultFilePath => throw new NotImplementedException();
        public string ContentDisposition => throw new NotImplementedException();
        public string MimeType => throw new NotImplementedException();
        public event EventHandler<object>? StateChanged;
        public event EventHandler<object>? BytesReceivedChanged;
        public void Cancel() => throw new NotImplementedException();
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation => throw new NotImplementedException();
        public string ResultFilePath { get; set; } = "";
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
        public CoreWebView2Deferral GetDeferral() => throw new NotImplementedException();
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri => throw new NotImplementedException();
        public ulong NavigationId => throw new NotImplementedException();
        public bool IsRedirected => throw new NotImplementedException();
        public bool IsUserInitiated => throw new NotImplementedException();
        public CoreWebView2NavigationKind NavigationKind => throw new NotImplementedException();
        public CoreWebView2HttpRequestHeaders RequestHeaders => throw new NotImplementedException();
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => throw new NotImplementedException();
        public CoreWebView2WebErrorStatus WebErrorStatus => throw new NotImplementedException();
        public ulong NavigationId => throw new NotImplementedException();
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri => throw new NotImplementedException();
        public bool IsUserInitiated => throw new NotImplementedException();
        public bool Handled { get; set; }
    }
    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public string RequestUri => throw new NotImplementedException();
        public CoreWebView2WebErrorStatus ErrorStatus => throw new NotImplementedException();
        public CoreWebView2Certificate ServerCertificate => throw new NotImplementedException();
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
        public CoreWebView2Deferral GetDeferral() => throw new NotImplementedException();
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri => throw new NotImplementedException();
        public CoreWebView2PermissionKind PermissionKind => throw new NotImplementedException();
        public bool IsUserInitiated => throw new NotImplementedException();
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs { public void Accept() => throw new NotImplementedException(); }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source => throw new NotImplementedException();
        public string WebMessageAsJson => throw new NotImplementedException();
        public string TryGetWebMessageAsString() => throw new NotImplementedException();
    }
    public class CoreWebView2
    {
        public CoreWebView2Settings Settings => throw new NotImplementedException();
        public CoreWebView2Profile Profile => throw new NotImplementedException();
        public CoreWebView2CookieManager CookieManager => throw new NotImplementedException();
        public string Source => throw new NotImplementedException();
        public string DocumentTitle => throw new NotImplementedException();
        public bool CanGoBack => throw new NotImplementedException();
        public bool CanGoForward => throw new NotImplementedException();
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
        public void Navigate(string uri) => throw new NotImplementedException();
        public void NavigateToString(string htmlContent) => throw new NotImplementedException();
        public void Reload() => throw new NotImplementedException();
        public void GoBack() => throw new NotImplementedException();
        public void GoForward() => throw new NotImplementedException();
        public Task<string> ExecuteScriptAsync(string javaScript) => throw new NotImplementedException();
        public Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript) => throw new NotImplementedException();
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => throw new NotImplementedException();
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => throw new NotImplementedException();
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) => throw new NotImplementedException();
        public Task ClearServerCertificateErrorActionsAsync() => throw new NotImplementedException();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control
    {
        CoreWebView2Controller? _coreWebView2Controller;
        public CoreWebView2? CoreWebView2 => throw new NotImplementedException();
        public double ZoomFactor { get; set; } = 1.0;
        public event EventHandler<EventArgs>? ZoomFactorChanged;
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => throw new NotImplementedException();
    }
}
