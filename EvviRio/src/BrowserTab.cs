using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvviRio;

// A browser tab: one WebView2 page, identified by its id.
public sealed class BrowserTab
{
    public string Id { get; }
    public WebView2 View { get; }
    public TabOwner Owner { get; set; }
    public DateTime LastTouched { get; set; } = DateTime.UtcNow;
    public bool UserOpened { get; set; } = true;
    public bool IsAgentTab => Owner != null || !UserOpened;
    public UserActivityLog UserActivity { get; } = new UserActivityLog();
    public string Title => _title;
    public string Url => View.CoreWebView2?.Source is { Length: > 0 } s ? s : "about:blank";
    public PointF? CursorPoint { get; set; }
    // Protocol operations running against this tab.
    public int InFlight { get; set; }
    private bool _programmaticLoad;
    private string _pendingUserKind;
    private bool _loading; private bool _ready; private string _pendingUrl;
    private ulong _navId;                 // the start that owns the current completion waiter
    private readonly List<Action<bool>> _loadWaiters = new();
    private int _loadEpoch;               // invalidates a superseded navigation deadline
    private string _title = "";
    private readonly BrowserCertificateStore _certificates = BrowserCertificateStore.Shared;
    private readonly HashSet<string> _declined = new();
    private int _trustGeneration;
    private bool _visitDenied;
    private string _mainRequestUri;
    private BrowserTlsOrigin _visitOrigin;
    private string _visitFingerprint;
    private BrowserCertificateRequest _certificateRequest;
    private ulong _gatedNavId;
    private string _gateTarget;
    private BrowserCertificateRequest _withdrawn;
    private bool _downloadTransition;
    public Dictionary<string, object> CertificateBlock { get; private set; }
    public Action<BrowserCertificateRequest> PresentCertificate =
        request => request.Finish(BrowserCertificateRequest.Decision.Cancel);
    public BrowserDownloads Downloads { get; } = new BrowserDownloads();

    public BrowserTab(string id)
    {
        Id = id;
        View = new WebView2 { Dock = System.Windows.Forms.DockStyle.Fill };
    }

    // Makes sure the controller reports the page as visible to Chromium, so the page does not stay
    // black after the WebView2 has been moved between containers.
    public static bool KeepVisibleToChromium(WebView2 view)
    {
        // Returns false when the private controller field was not found or is not yet set, so the
        // caller can log it.
        if (ControllerField?.GetValue(view) is not CoreWebView2Controller controller) return false;
        if (!controller.IsVisible) controller.IsVisible = true;
        return true;
    }

    // The WinForms host keeps its controller in a private field. Found once, then read per tab.
    private static readonly FieldInfo ControllerField = typeof(WebView2)
        .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
        .FirstOrDefault(f => f.FieldType == typeof(CoreWebView2Controller));

    // `EnsureCoreWebView2Async` returns only when the CoreWebView2 object is ready.
    public async Task InitAsync(CoreWebView2Environment env)
    {
        await View.EnsureCoreWebView2Async(env);
        if (!KeepVisibleToChromium(View))
            ControlServer.LogLine($"[tab {Id}] cannot reach the WebView2 controller to keep the page visible");
        var core = View.CoreWebView2;
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Identify as this browser (still real Chromium to the servers we load).
        core.Settings.UserAgent = core.Settings.UserAgent + " EvviRio/" + Settings.AppVersion;
        // Ctrl+F / Ctrl+G on the page go to the window's find bar, not Chromium's own bar.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
    document.addEventListener('keydown', function(e){
      if (!e.ctrlKey || e.altKey || e.metaKey) return;
      var k = (e.key || '').toLowerCase();
      if (k !== 'f' && k !== 'g') return;
      e.preventDefault(); e.stopPropagation();
      try { window.chrome.webview.postMessage({bratania:'find', key:k, shift:!!e.shiftKey}); } catch (err) {}
    }, true);");
        // Ctrl+= / Ctrl+- / Ctrl+0 on the page track the window's shared zoom.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
    document.addEventListener('keydown', function(e){
      if (!e.ctrlKey || e.altKey || e.metaKey) return;
      var k = e.key, d = (k === '=' || k === '+') ? 1 : (k === '-' || k === '_') ? -1 : (k === '0') ? 0 : null;
      if (d === null) return;
      e.preventDefault(); e.stopPropagation();
      try { window.chrome.webview.postMessage({bratania:'zoom', dir:d}); } catch (err) {}
    }, true);");
        // Only a fresh start takes the id; a redirect keeps the id of the navigation that owns the
        // waiter.
        core.NavigationStarting += (_, e) => { _loading = true; if (!e.IsRedirected) _navId = e.NavigationId; };
        core.NavigationCompleted += (_, e) =>
        {
            // Completion belongs to the current navigation, not merely to the current tab.
            // A TLS ambiguity first leaves a pending navigation; redirects keep NavigationId.
            if (e.NavigationId != _navId) return;
            // A gated navigation was cancelled in NavigationStarting and is resumed or refused by
            // GateDone, so its completion must not resolve the waiters here.
            if (e.NavigationId == _gatedNavId) return;   // resolved with the gate, not by this event
            if (!e.IsSuccess && !_downloadTransition && e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
            {
                // Issued as new navigation supersedes this one. Its own completion event will follow;
                // if none arrives, the waiter's timeout is the observable result - not a fabricated one.
                var superseded = e.NavigationId;
                Ui.After(0.5, () => { if (_navId == superseded && !_downloadTransition) ResolveLoad(false); });
                return;
            }
            // A download ends the navigation without a page; it still counts as a finished load
            // unless a certificate block stands.
            ResolveLoad((e.IsSuccess || _downloadTransition) && CertificateBlock == null);
        };
        // Cleared on every start so a later navigation's abort is not mistaken for the download
        // handoff.
        core.NavigationStarting += (_, _) => { _downloadTransition = false; };
        core.NavigationStarting += (_, e) => NoteUserNavigation(e);
        core.NavigationStarting += (_, e) => OnNavigationStarting(e);
        core.ServerCertificateErrorDetected += (_, e) => OnCertificateError(e);
        core.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind != CoreWebView2PermissionKind.MultipleAutomaticDownloads) return;
            e.State = CoreWebView2PermissionState.Allow;
            // The grant holds for this run only and is not stored in the profile.
            e.SavesInProfile = false;   // explicitly session-scoped: never granted to a later run
        };
        core.DownloadStarting += (_, e) =>
        {
            Downloads.Begin(e);
            _downloadTransition = true;
            // Waiters resolve here because the navigation that led to the download will not
            // complete as a page load.
            ResolveLoad(CertificateBlock == null);   // the download's own sequence must not supersede it
        };
        core.DocumentTitleChanged += (_, _) => _title = core.DocumentTitle ?? "";
        // A navigation turns any reader run's isolated world stale (the bindings live in that
        // world); drop the cached id so the next run builds a fresh world.
        core.NavigationStarting += (_, _) => _isolatedContext = null;
        // New windows open in this tab.
        core.NewWindowRequested += (_, e) => { e.Handled = true; if (!string.IsNullOrEmpty(e.Uri)) Go(e.Uri); };
        core.ScriptDialogOpening += (_, e) => e.Accept();
        _ready = true;
        // A Navigate that came before the core was ready is replayed here, only once.
        if (_pendingUrl != null) { var u = _pendingUrl; _pendingUrl = null; Go(u); }
    }

    // One isolated world per tab, created on demand (its execution-context id is ours to cache):
    // the reader's helpers and page references live here, invisible to the document.
    private int? _isolatedContext;

    // Evaluates in the tab's isolated world. Creates the world once; a lost context id is
    // recreated and retried once.
    public async Task<string> EvaluateIsolatedAsync(string expression)
    {
        var core = View.CoreWebView2 ?? throw new InvalidOperationException("the tab is still starting");
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                _isolatedContext ??= await CreateIsolatedWorldAsync(core);
                var e = Json.ParseObject(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                    JsonSerializer.Serialize(new
                    {
                        expression,
                        contextId = _isolatedContext,
                        awaitPromise = true,
                    })));
                if (e.TryGetValue("exceptionDetails", out var ex) && ex is Dictionary<string, object> exd)
                    throw new InvalidOperationException(Json.Str(exd, "text") ?? "script failed");
                var result = e.TryGetValue("result", out var r) ? r as Dictionary<string, object> : null;
                return (result == null ? null : Json.Str(result, "value")) ?? throw new InvalidOperationException("the script returned no text");
            }
            catch (Exception) when (attempt == 0)
            {
                // A failure on the first attempt is taken as a stale world id; the second attempt
                // rebuilds the world and lets any error propagate.
                _isolatedContext = null;   // the world was replaced (navigation); rebuild and retry
            }
        }
    }

    // The tab's main frame holds one isolated world for content scripts.
    private static async Task<int> CreateIsolatedWorldAsync(CoreWebView2 core)
    {
        string frameId;
        {
            var tree = Json.ParseObject(await core.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}"));
            var frameTree = tree.TryGetValue("frameTree", out var t) ? t as Dictionary<string, object> : null;
            var frame = frameTree != null && frameTree.TryGetValue("frame", out var f) ? f as Dictionary<string, object> : null;
            frameId = Json.Str(frame, "id") ?? throw new InvalidOperationException("no main frame");
        }
        {
            var created = Json.ParseObject(await core.CallDevToolsProtocolMethodAsync("Page.createIsolatedWorld",
                JsonSerializer.Serialize(new { frameId, worldName = "bratania-reader", grantUniveralAccess = false })));
            return (int?)Json.Num(created, "executionContextId") ?? throw new InvalidOperationException("no isolated world");
        }
    }

    private void Go(string url)
    {
        _programmaticLoad = true;
        try { View.CoreWebView2.Navigate(url); }
        catch (Exception e)
        {
            ControlServer.LogLine($"[tab {Id}] navigate {url} failed: {e.Message}");
            ResolveLoad(false);
        }
    }

    public void Navigate(string url, Action<bool> done, double timeout = 25)
    {
        var target = (url ?? "").Trim();
        var normalized = target.Contains("://", StringComparison.Ordinal) || target == "about:blank"
            ? target : "https://" + target;
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out _))
        { done(false); return; }
        _loadWaiters.Add(done);
        _loading = true;
        // Each call bumps the epoch, so the deadline of an earlier Navigate becomes a no-op once a
        // newer one starts.
        var epoch = ++_loadEpoch;
        if (_ready) Go(normalized); else _pendingUrl = normalized;
        // After the timeout the waiters still resolve; they report success only if no certificate
        // block is set, so a page that is slow but unobstructed counts as loaded.
        Ui.After(timeout, () => { if (_loadEpoch == epoch) ResolveLoad(CertificateBlock == null, timedOut: true); });
    }

    // Wait for the in-flight navigation to finish; returns at once if there is none.
    public void WaitIdle(Action done, double timeout = 8)
    {
        if (!_loading) { done(); return; }
        _loadWaiters.Add(_ => done());
        // The epoch is not bumped here, so a Navigate that starts later cancels this deadline as
        // well.
        var epoch = _loadEpoch;
        Ui.After(timeout, () => { if (_loadEpoch == epoch) ResolveLoad(CertificateBlock == null, timedOut: true); });
    }

    // User-initiated navigation — clears the declined certificates.
    public void UserNavigate(string url)
    {
        _declined.Clear();
        var target = (url ?? "").Trim();
        UserActivity.Record("typed_url",
            target.Contains("://", StringComparison.Ordinal) ? target : "https://" + target, Url);
        Navigate(url, _ => { }, 25);
    }
    public void UserReload()
    {
        _declined.Clear();
        // While a block stands the page source is not the refused address, so a plain Reload would
        // reload the wrong page; this navigates to the refused request again instead.
        if (CertificateBlock != null && _mainRequestUri is { } refused)
        {
            UserActivity.Record("reload", refused, Url);
            Navigate(refused, _ => { }, 25);
            return;
        }
        _pendingUserKind = "reload";
        View.CoreWebView2?.Reload();
    }

    public void UserGo(bool back)
    {
        if (View.CoreWebView2 is not { } core || !(back ? core.CanGoBack : core.CanGoForward)) return;
        _pendingUserKind = "back_forward";
        if (back) core.GoBack(); else core.GoForward();
    }

    // Records a navigation the user started; programmatic loads, redirects and navigations during
    // protocol operations are not recorded. A form post carries a Content-Type header.
    private void NoteUserNavigation(CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.IsRedirected) return;
        // Both flags are consumed on every non-redirect start, so a stale reload or back mark
        // cannot label a later navigation.
        bool programmatic = _programmaticLoad; string pending = _pendingUserKind;
        _programmaticLoad = false; _pendingUserKind = null;
        if (programmatic || string.IsNullOrEmpty(e.Uri) || e.Uri == "about:blank" || InFlight > 0) return;
        bool posted = e.RequestHeaders.Contains("Content-Type");
        if (UserActivityLog.Classify(e.NavigationKind, pending,
                UserInput.InTab(View, TimeSpan.FromSeconds(15)), posted) is { } kind)
            UserActivity.Record(kind, e.Uri, Url);
    }

    void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs e)
    {
        var target = BrowserTlsOrigin.From(e.Uri);
        // The per-visit trust state survives only while the target stays on the same TLS origin;
        // any other target, including one with no origin, starts a new generation.
        if (target == null || target != _visitOrigin) ResetTrustVisit();
        _mainRequestUri = e.Uri;
        // A same-origin navigation reuses the visit's approval and is never gated again.
        if (target == null || target == _visitOrigin) return;
        var approved = _certificates.Known(target);
        if (approved == null) return;
        if (_certificates.Allows(approved))
        {
            _visitOrigin = target;
            _visitFingerprint = approved.Fingerprint;
            return;
        }
        // A stored approval that Allows rejects is re-asked before any request goes out: the
        // navigation is cancelled and GateDone restarts it with Go once the user decides.
        e.Cancel = true;
        _gatedNavId = e.NavigationId;
        _gateTarget = e.Uri;
        ControlServer.LogLine($"[tab {Id}] revisit of {target.Address} stopped for review");
        RequestCertificate(approved, _trustGeneration, _ => { });
    }

    void OnCertificateError(CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        var origin = BrowserTlsOrigin.From(e.RequestUri);
        // Only errors for the main request's origin are handled here; other origins get Chromium's
        // default handling.
        if (origin == null || origin != BrowserTlsOrigin.From(_mainRequestUri))
        { e.Action = CoreWebView2ServerCertificateErrorAction.Default; return; }
        // After a refusal in this visit, every later error on the origin is cancelled without
        // asking again.
        if (_visitDenied)
        { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; return; }
        byte[] der = null;
        try { der = AgentViewController.PemToDer(e.ServerCertificate?.ToPemEncoding()); }
        catch { }
        var inspection = BrowserCertificateInspection.Inspect(e.ErrorStatus, der, origin, DateTime.UtcNow);
        ControlServer.LogLine($"[tab {Id}] certificate {e.ErrorStatus} for {origin.Address}" +
            (inspection.Invalid == null ? " - asking the user" : $" - refused: {inspection.Invalid}"));
        if (inspection.Invalid is { } invalid)
        {
            _visitDenied = true;
            CertificateBlock = Block("certificate_invalid", invalid);
            Withdraw();
            // This handler also runs for subresources. Only the waiter selected by the navigation
            // that first reached the prompt belongs to this TLS obstruction.
            if (_gateTarget != null) { _gateTarget = null; ResolveLoad(false); }
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            return;
        }
        var certificate = inspection.Certificate;
        _certificates.Encounter(certificate);
        int generation = _trustGeneration;
        // While a gate is open nothing is loading, so the request is cancelled and the decision
        // flows through GateDone instead of a deferral.
        if (_gateTarget != null)
        {
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            RequestCertificate(certificate, generation, _ => { });
            return;
        }
        var deferral = e.GetDeferral();
        RequestCertificate(certificate, generation, allowed =>
        {
            // A decision that arrives after the visit changed generation is treated as a refusal,
            // even if the user approved.
            bool accept = allowed && _trustGeneration == generation;
            if (accept) { _visitOrigin = origin; _visitFingerprint = certificate.Fingerprint; }
            try
            {
                e.Action = accept
                    ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                    : CoreWebView2ServerCertificateErrorAction.Cancel;
                deferral.Complete();
                // Chromium otherwise remembers every explicitly continued SSL interstitial for the
                // host, including a temporary session approval.
                if (accept) View.CoreWebView2?.ClearServerCertificateErrorActionsAsync();
            }
            catch (Exception error) { ControlServer.LogLine($"[tab {Id}] certificate decision: {error.Message}"); }
        });
    }

    void RequestCertificate(BrowserCertificate certificate, int generation, Action<bool> completion)
    {
        if (_visitDenied) { completion(false); return; }
        // Only one question is open at a time. A request for the same certificate joins the open
        // one; a different certificate during a gate withdraws the open question and asks anew.
        if (_certificateRequest is { } pending && pending.IsPending)
        {
            if (pending.Certificate.SameAs(certificate))
            { pending.AddCompletion(decision => completion(_trustGeneration == generation &&
                decision != BrowserCertificateRequest.Decision.Cancel)); return; }
            // Only the automatic resource wave may keep the first prompt and let later hosts fail.
            if (_gateTarget == null) { _visitDenied = true; pending.Finish(BrowserCertificateRequest.Decision.Cancel); completion(false); return; }
            Withdraw();
        }
        if (!certificate.IsCurrent())
        {
            CertificateBlock = Block("certificate_invalid",
                "The certificate is no longer valid. Correct it on the server.");
            completion(false);
            GateDone(null);
            return;
        }
        if (_certificates.Allows(certificate) ||
            (_visitOrigin == certificate.Origin && _visitFingerprint == certificate.Fingerprint))
        {
            CertificateBlock = null;
            completion(true);
            GateDone(certificate);
            return;
        }
        // Declines are keyed by origin and fingerprint, so a changed certificate on the same host
        // is asked again. UserNavigate and UserReload clear the set.
        string key = certificate.Origin.Address + "|" + certificate.Fingerprint;
        if (_declined.Contains(key))
        {
            CertificateBlock = Block("certificate_rejected",
                "The user declined this certificate. Ask them to reload the tab in Bratania if they want " +
                "to review it again.");
            completion(false);
            GateDone(null);
            return;
        }
        // The agent either waits for the window owner's decision, or stops.
        CertificateBlock = Block("certificate_approval_required",
            $"Waiting for the user to review the certificate of {certificate.Origin.Address} in " +
            "Bratania for Windows. Only the user can approve the native dialog. After their decision, " +
            "read this same session; do not replay a form submission or try to click the dialog with " +
            "browser tools.");
        BrowserCertificateRequest request = null;
        request = new BrowserCertificateRequest(certificate, _certificates.Previous(certificate.Origin),
            $"Browser tab [{Id}]", decision =>
        {
            // A withdrawn request still receives Cancel from Finish; it only reports failure to
            // its completion, so the decline list and block are not touched.
            if (request == _withdrawn) { _withdrawn = null; completion(false); return; }
            // A request answered after the visit changed generation leaves the current visit's
            // state alone.
            if (_trustGeneration != generation) { completion(false); return; }
            _certificateRequest = null;
            if (decision == BrowserCertificateRequest.Decision.Cancel)
            {
                _declined.Add(key);
                CertificateBlock = Block("certificate_rejected",
                    "Certificate approval was cancelled or expired. The connection was not authorized. " +
                    "The user can reload this tab in Bratania to review it again.");
                completion(false);
                GateDone(null);
                return;
            }
            if (decision == BrowserCertificateRequest.Decision.Remember) _certificates.Remember(certificate);
            CertificateBlock = null;
            // The approved connection continues loading, so a later deadline or completion must
            // still find the tab busy.
            _loading = true;
            completion(true);
            GateDone(certificate);
        }, 120);
        _certificateRequest = request;
        PresentCertificate(request);
    }

    void GateDone(BrowserCertificate approved)
    {
        var target = _gateTarget;
        if (target == null) return;
        _gateTarget = null;
        ControlServer.LogLine($"[tab {Id}] " + (approved == null
            ? "stopped visit refused" : "resuming " + target));
        // A refused gate marks the visit denied and fails the waiters; an approved gate records
        // the approval first, so the resumed Go passes OnNavigationStarting and OnCertificateError
        // without asking again.
        if (approved == null) { _visitDenied = true; ResolveLoad(false); }
        else { _visitOrigin = approved.Origin; _visitFingerprint = approved.Fingerprint; Go(target); }
    }

    void Withdraw()
    { if (_certificateRequest is { IsPending: true } pending) { _withdrawn = pending; _certificateRequest = null; ControlServer.LogLine($"[tab {Id}] certificate question for {pending.Certificate.Origin.Address} withdrawn"); pending.Finish(BrowserCertificateRequest.Decision.Cancel); } }

    void ResetTrustVisit()
    {
        if ((_certificateRequest is { IsPending: true }) || _gateTarget != null)
            ControlServer.LogLine($"[tab {Id}] the visit ended with a certificate question open");
        // The generation is raised before the pending request is finished, so its callback sees a
        // stale generation and leaves the new visit untouched.
        ++_trustGeneration;
        var pending = _certificateRequest;
        _certificateRequest = null;
        _visitOrigin = null; _visitFingerprint = null; CertificateBlock = null;
        _visitDenied = false; _gatedNavId = 0; _gateTarget = null; _withdrawn = null;
        pending?.Finish(BrowserCertificateRequest.Decision.Cancel);
    }

    Dictionary<string, object> Block(string state, string message) => new()
    {
        ["ok"] = false,
        ["session_id"] = Id,
        ["state"] = state,
        ["needs_user_approval"] = state == "certificate_approval_required",
        ["error"] = message,
        ["url"] = _mainRequestUri ?? Url,
    };

    // Short grace: a navigation from the just-finished command has time to start and load, without
    // making an unrelated read wait for a site's never-ending favicon fetch or another iframe.
    public void Settle(Action done, double grace = 0.4, double timeout = 10) => Ui.After(grace, () => WaitIdle(done, timeout));
    public void CurrentTitle(Action<string> done)
    {
        _ = CurrentTitleAsync(done);
    }

    async Task CurrentTitleAsync(Action<string> done)
    {
        string fallback = Title;
        try
        {
            var json = await View.CoreWebView2.ExecuteScriptAsync("document.title");
            string title = json == null || json == "null" ? null : JsonSerializer.Deserialize<string>(json);
            done(string.IsNullOrEmpty(title) ? fallback : title);
        }
        catch { done(fallback); }
    }

    void ResolveLoad(bool ok, bool timedOut = false)
    {
        // A deadline can race with genuine completion: if the real completion already ran,
        // leave the waiters alone.
        if (timedOut && !_loading) return;
        _loading = false;
        // The waiters are copied and the list cleared before callbacks run, so a waiter added by a
        // callback waits for the next load and is not resolved here.
        var dones = _loadWaiters.ToArray();   // a completion callback may register a new one
        _loadWaiters.Clear();
        foreach (var done in dones)
            try { done(ok); } catch (Exception e) { ControlServer.LogLine($"[tab] waiter: {e.Message}"); }
    }

    public void Dispose()
    {
        Downloads.CancelAll();
        // Resetting finishes any open certificate question with Cancel before the waiters fail and
        // the view is disposed.
        ResetTrustVisit();
        ResolveLoad(false);
        try { View.Dispose(); } catch { }
    }
}
