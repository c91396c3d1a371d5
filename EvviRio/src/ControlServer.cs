/*
 * Serves a small JSON automation API over raw TCP on the loopback address so local programs can
 * drive browser tabs held by a pane controller. Start binds the listener and launches an accept
 * loop, and each connection gets its own Serve task. Serve reads one request under a single
 * deadline, validates the head, and hands the method, path, body and headers to Perform. Perform
 * logs and forwards to Route, which posts the work onto the UI thread, checks tab ownership and
 * dispatches per-tab actions through Handle. Every answer returns through a Reply callback that
 * Serve turns into one JSON response before closing the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;
using WV2 = Microsoft.Web.WebView2.Core;

namespace EvviRio;

/// <summary>
/// The local automation API on the loopback interface. Minimal HTTP/1.1 on a TcpListener:
/// GET /health and /sessions, POST /session for new tabs, and /session/{id}/{action}
/// for the actions.
/// </summary>
public sealed class ControlServer
{
    /// <summary>
    /// Port requested at construction. Serve checks the Host header against the listener's actual
    /// bound port instead, so the two can differ if the socket was given another port.
    /// </summary>
    public ushort Port { get; }
    private readonly BrowserPaneController pane;
    /// <summary>
    /// Stays null when Start could not bind. Stop and AcceptLoop rely on this to do nothing further
    /// for a server that never listened.
    /// </summary>
    private TcpListener? listener;
    /// <summary>
    /// Cancelling this token ends AcceptLoop. It is created only after a successful bind.
    /// </summary>
    private CancellationTokenSource? cts;

    /// Largest accepted request head and request body.
    public const int MaxHeaderBytes = 32768;
    /// <summary>
    /// 8 MiB cap on the request body. ParseHead answers 413 above it before any body byte is read,
    /// which also keeps the later cast of Content-Length to int in range.
    /// </summary>
    public const int MaxBodyBytes = 8388608;
    /// <summary>
    /// One budget for reading the whole request (head and body together), not a per-read timeout.
    /// It is static and mutable, so a change affects every later connection.
    /// </summary>
    public static TimeSpan ReadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Log folder under the per-user local application data directory. LogLine creates it on demand
    /// before each append.
    /// </summary>
    public static readonly string LogDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratania Agent", "Logs");
    public static readonly string LogPath = Path.Combine(LogDir, "browser.log");
    /// <summary>
    /// Serializes appends from concurrent connection tasks and UI callbacks so lines from different
    /// requests do not interleave inside the file.
    /// </summary>
    private static readonly object LogGate = new();

    /// <summary>
    /// Supplies the "bridge" entry of GET /health. The default reports a disconnected bridge until
    /// something assigns a real provider.
    /// </summary>
    public Func<Dictionary<string, object>> BridgeState = () =>
        new Dictionary<string, object> { ["connected"] = false };

    /// Actions that require POST.
    private static readonly HashSet<string> WriteActions =
        new() { "navigate", "click", "type", "key", "scroll", "html", "eval", "pause", "resume", "back", "show" };

    /// <summary>
    /// Only stores its arguments. Nothing listens until Start is called.
    /// </summary>
    public ControlServer(ushort port, BrowserPaneController pane)
    {
        Port = port;
        this.pane = pane;
    }

    // ── lifecycle ────────────────────────────────────────────────────────────

    public void Start()
    {
        // ReuseAddress is switched off so a second instance fails to bind the same port instead of
        // sharing it. The failure is logged and the server stays inert.
        try
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            listener.Start();
        }
        catch (Exception e)
        {
            LogLine($"[control] cannot listen on {Port}: {e.Message}");
            listener = null;
            return;
        }
        cts = new CancellationTokenSource();
        // Fire-and-forget: Start returns at once while the loop keeps accepting in the background.
        _ = AcceptLoop(cts.Token);
        LogLine($"[control] browser control API on http://127.0.0.1:{Port}");
    }

    /// <summary>
    /// Cancels the loop first, then stops the listener, which also unblocks a pending accept. Any
    /// exception from either step is swallowed so shutdown cannot throw.
    /// </summary>
    public void Stop()
    {
        try { cts?.Cancel(); listener?.Stop(); } catch { }
    }

    /// <summary>
    /// Accepts connections until cancelled. Each connection is handed to Serve without awaiting it,
    /// so a slow request does not block the next accept. Any accept error other than cancellation
    /// is logged and ends the loop.
    /// </summary>
    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient conn;
            try { conn = await listener!.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { LogLine($"[control] accept failed: {e.Message}"); break; }
            _ = Serve(conn);
        }
    }

    // ── HTTP plumbing ────────────────────────────────────────────────────────

    public sealed record RequestHead(
        string Method,
        string Path,
        Dictionary<string, string> Headers,
        int ContentLength);

    /// Validates the request line and headers. The Host, Sec-Fetch-*, and Origin
    /// checks block browser-origin requests while native callers pass through.
    public static (RequestHead? Head, int Status, string? Error, string? AuditReason) ParseHead(string head, int port)
    {
        // The head arrives without its terminating blank line, so lines[0] is the request line and
        // each later entry should be a header.
        var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
        // Exactly three space-separated tokens are required. A path containing a space, e.g. "GET
        // /a b HTTP/1.1", yields four tokens and is refused with 400. Paths starting with "//" and
        // any other version string are also refused.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/') ||
            requestLine[1].StartsWith("//") || requestLine[2] is not "HTTP/1.0" and not "HTTP/1.1")
            return (null, 400, "invalid request line", null);

        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            // A colon at index 0 means an empty header name. Lines starting with tab or space are
            // folded continuations, which are rejected rather than joined.
            var separator = line.IndexOf(':');
            if (separator <= 0 || line[0] is '\t' or ' ')
                return (null, 400, "invalid header", null);
            // Names are lowercased before the duplicate check, so "Host" and "host" together count
            // as a repeat and give 400. Lookups elsewhere can therefore use lowercase keys.
            var name = line[..separator].ToLowerInvariant();
            if (name.Any(char.IsWhiteSpace) || headers.ContainsKey(name))
                return (null, 400, "ambiguous header", null);
            headers[name] = line[(separator + 1)..].Trim();
        }

        // The browser-origin check runs before body-related validation, so a refused web request
        // is answered 403 and its reason is logged, whatever its Content-Length.
        if (Refusal(headers, port) is { } reason)
            return (null, 403, "this API serves local clients only, not web pages", reason);

        if (headers.ContainsKey("transfer-encoding"))
            return (null, 400, "transfer encoding is not supported", null);

        // A missing Content-Length means an empty body. An empty value, a sign such as "+5" or
        // "-1", or any non-digit is refused. Digits alone that overflow long fail TryParse and
        // also give 400.
        var rawContentLength = headers.TryGetValue("content-length", out var value) ? value : "0";
        if (rawContentLength.Length == 0 ||
            !rawContentLength.All(ch => ch is >= '0' and <= '9') ||
            !long.TryParse(rawContentLength, out var contentLength))
            return (null, 400, "invalid content length", null);
        if (contentLength > MaxBodyBytes)
            return (null, 413, "request body too large", null);

        return (new RequestHead(requestLine[0], requestLine[1], headers, (int)contentLength), 0, null, null);
    }

    /// Browser sandbox transitions carry an Origin header. Native callers do not,
    /// including long-running helpers deliberately launched from a browser tab.
    /// Fetch Metadata and non-loopback Host values are browser-request signals too.
    public static string? Refusal(IReadOnlyDictionary<string, string> headers, int port)
    {
        // Checks run in order (Origin, then any sec-fetch-* header, then Host), and the first
        // match names the refusal reason. A request without a Host header passes this last check.
        if (headers.ContainsKey("origin")) return "Origin header";
        if (headers.Keys.Any(key => key.StartsWith("sec-fetch-", StringComparison.Ordinal))) return "Fetch Metadata header";
        return headers.TryGetValue("host", out var host) && !IsLoopbackHost(host, port) ? "non-loopback Host" : null;
    }

    public static bool IsLoopbackHost(string host, int port) =>
        (host = host.Trim().ToLowerInvariant()) is var h &&
        new[] { "127.0.0.1", "localhost", "[::1]" }.Any(n => h == n || h == $"{n}:{port}");

    private async Task Serve(TcpClient conn)
    {
        using (conn)
        {
            try
            {
                // Disables Nagle batching so the small header and body writes go out without
                // delay.
                conn.NoDelay = true;
                var stream = conn.GetStream();
                // Uses the port the socket actually bound, so Host validation matches the real
                // endpoint.
                var port = ((IPEndPoint)listener!.LocalEndpoint).Port;

                // Read request: head (until CRLFCRLF) + Content-Length body, both capped,
                // under one deadline for the whole request so a slow sender cannot hold
                // the connection open.
                var buf = new MemoryStream();
                var chunk = new byte[8192];
                using var deadline = new CancellationTokenSource(ReadTimeout);
                // Maps deadline expiry to -1, keeping it apart from 0 (the peer closed the
                // stream). The callers below treat the two differently.
                async Task<int> Read()
                {
                    try { return await stream.ReadAsync(chunk, deadline.Token); }
                    catch (OperationCanceledException) { return -1; }
                }
                int headerEnd = -1;
                // Rescans the whole buffer after each chunk because the CRLFCRLF marker may
                // straddle two reads. GetBuffer exposes spare capacity, so the scan is bounded by
                // buf.Length.
                while ((headerEnd = IndexOfDoubleCrlf(buf.GetBuffer(), (int)buf.Length)) < 0)
                {
                    if (buf.Length > MaxHeaderBytes) { await Write(stream, 431, Err("request headers too large")); return; }
                    var n = await Read();
                    // A timeout or a peer close before a complete head drops the connection with
                    // no response.
                    if (n <= 0) return;
                    buf.Write(chunk, 0, n);
                }
                if (headerEnd > MaxHeaderBytes) { await Write(stream, 431, Err("request headers too large")); return; }

                var head = Encoding.UTF8.GetString(buf.GetBuffer(), 0, headerEnd);
                var (request, status, error, auditReason) = ParseHead(head, port);
                if (request is null)
                {
                    if (auditReason is not null)
                        LogLine($"[control] refused browser request ({auditReason})");
                    await Write(stream, status, Err(error));
                    return;
                }
                // The body starts after the four CRLFCRLF bytes. If the head ends at index 120,
                // the body begins at 124. Bytes already read past the head count toward the body.
                int bodyStart = headerEnd + 4;
                while (buf.Length - bodyStart < request.ContentLength)
                {
                    var n = await Read();
                    // A peer close mid-body gets a 400. A deadline expiry (-1) closes silently.
                    if (n <= 0) { if (n == 0) await Write(stream, 400, Err("incomplete request body")); return; }
                    buf.Write(chunk, 0, n);
                }
                // Extra bytes beyond Content-Length are ignored, since only ContentLength bytes
                // are copied out.
                var body = new byte[request.ContentLength];
                Array.Copy(buf.GetBuffer(), bodyStart, body, 0, body.Length);

                // Bridges the callback-style routing into this async method. TrySetResult keeps
                // the first reply, so a callback that fires twice cannot produce two responses on
                // the connection.
                var done = new TaskCompletionSource<(int status, object obj)>();
                Perform(request.Method, request.Path, body, request.Headers, (st, obj) => done.TrySetResult((st, obj)));
                var (code, payload) = await done.Task;
                await Write(stream, code, payload);
            }
            catch (Exception e) { LogLine($"[control] request failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Linear scan for CR LF CR LF returning the index of the first CR, or -1. Buffers shorter than
    /// four bytes never match.
    /// </summary>
    private static int IndexOfDoubleCrlf(byte[] b, int len)
    {
        for (int i = 0; i + 3 < len; i++)
            if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
        return -1;
    }

    private static async Task Write(NetworkStream stream, int status, object? obj)
    {
        // Every response body is JSON, including error bodies built by Err.
        var payload = Encoding.UTF8.GetBytes(Json.Serialize(obj));
        string reason = status switch
        {
            200 => "OK", 400 => "Bad Request", 403 => "Forbidden",
            404 => "Not Found", 405 => "Method Not Allowed", 409 => "Conflict",
            413 => "Content Too Large", 431 => "Request Header Fields Too Large",
            500 => "Internal Server Error", 501 => "Not Implemented",
            504 => "Gateway Timeout", _ => "OK"
        };
        // Content-Length plus "Connection: close" lets the client read exactly one response. Serve
        // then disposes the connection, so each TCP connection carries one request.
        var head =
            $"HTTP/1.1 {status} {reason}\r\n" +
            "Content-Type: application/json\r\n" +
            $"Content-Length: {payload.Length}\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Cross-Origin-Resource-Policy: same-origin\r\n" +
            "Cache-Control: no-store\r\n" +
            "Connection: close\r\n\r\n";
        var hb = Encoding.UTF8.GetBytes(head);
        await stream.WriteAsync(hb, 0, hb.Length);
        await stream.WriteAsync(payload, 0, payload.Length);
        await stream.FlushAsync();
    }

    // ── routing ──────────────────────────────────────────────────────────────

    public delegate void Reply(int status, object obj);

    /// <summary>
    /// Starts the clock before routing so the logged duration covers the UI-thread wait and any
    /// asynchronous page work. The reply is wrapped to log the outcome first and then pass it on.
    /// </summary>
    public void Perform(string method, string path, byte[] body, IReadOnlyDictionary<string, string>? headers, Reply reply)
    {
        var t0 = DateTime.UtcNow;
        var caller = Caller(headers);
        Route(method, path, body, caller, (status, obj) =>
        {
            // Logs at most the first 160 bytes of the body. A multi-byte UTF-8 character cut at
            // that boundary decodes as a replacement character.
            var snippet = body != null && body.Length > 0
                ? Encoding.UTF8.GetString(body, 0, Math.Min(160, body.Length))
                : "";
            LogLine($"{method} {path} {(caller == null ? "" : "[" + caller.Label + "] ")}{snippet} → {status} in {(int)(DateTime.UtcNow - t0).TotalMilliseconds}ms");
            reply(status, obj);
        });
    }

    /// The caller's identity, from the X-Bratania-Conversation headers the agent API adds.
    public static TabOwner? Caller(IReadOnlyDictionary<string, string>? headers)
    {
        // No conversation header, or one that decodes to an empty id, gives an anonymous caller.
        // Route skips its ownership checks for anonymous callers.
        if (headers == null || !headers.TryGetValue("x-bratania-conversation", out var raw)) return null;
        var id = Decode(raw);
        if (string.IsNullOrEmpty(id)) return null;
        var title = headers.TryGetValue("x-bratania-conversation-title", out var rawTitle) ? Decode(rawTitle) : "";
        return new TabOwner(id, title);
    }

    private static string Decode(string? s)
    {
        // Values are percent-decoded so non-ASCII titles can travel in headers. If unescaping
        // throws, the trimmed raw text is used instead.
        try { return Uri.UnescapeDataString(s ?? "").Trim(); } catch { return (s ?? "").Trim(); }
    }

    public static void LogLine(string s)
    {
        // Local time with its UTC offset, so lines stay orderable across time-zone changes.
        var line = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + " " + s + Environment.NewLine;
        lock (LogGate)
        {
            // Any I/O failure is swallowed, so logging can never fail a request or the accept
            // loop.
            try { Directory.CreateDirectory(LogDir); File.AppendAllText(LogPath, line); }
            catch { }
        }
    }

    /// Wrap a callback so the tab tracks the request's lifetime: +1 on dispatch,
    /// -1 once the response (or failure) goes out — LRU eviction never closes a
    /// tab a request is still working in.
    private static Reply Tracking(BrowserTab tab, TabOwner? caller, Reply reply)
    {
        // The increment happens at wrap time on the UI thread (Route runs inside Ui.Post), before
        // the action starts.
        tab.InFlight++;
        bool answered = false;
        return (status, obj) =>
        {
            // The callback may arrive on a thread-pool thread (the WebView2
            // navigation timeout); the counter and the window of tabs belong
            // to the UI thread. Decrement exactly once, then reply, in order.
            Ui.Run(() =>
            {
                // The flag lives in the closure, so a second invocation skips the decrement and
                // the activity hand-off. The outer reply still runs each time, and Serve keeps
                // only the first result.
                if (answered) return;
                answered = true;
                // Clamped at zero so the counter can never go negative.
                tab.InFlight = Math.Max(0, tab.InFlight - 1);
                tab.LastTouched = DateTime.UtcNow;
                // What the user did in this tab since the agent last looked: the
                // agent's API reads nothing of the Bratania window, so the evidence
                // rides back on every response it gets from this tab.
                if (caller != null && status < 400 &&
                    obj is Dictionary<string, object> detail)
                {
                    // Activity is handed over only for identified callers and successful
                    // dictionary answers. Take is keyed by the caller, so each conversation
                    // receives its own pending events.
                    var events = tab.UserActivity.Take(caller.Key);
                    if (events is { Count: > 0 })
                        detail["user_activity"] = UserActivityLog.Json(events);
                }
            });
            reply(status, obj);
        };
    }

    /// Route on the UI thread (the WebView2 controls live there).
    private void Route(string method, string path, byte[] body, TabOwner? caller, Reply reply)
    {
        // The body is parsed before hopping to the UI thread. An empty body is parsed from "", so
        // later Json.Str lookups simply find nothing.
        var json = Json.ParseObject(body is { Length: > 0 } ? Encoding.UTF8.GetString(body) : "");
        // The query string is cut off before splitting, and empty segments are dropped.
        // "/session/abc/click?x=1" gives ["session","abc","click"], and "/" gives no parts.
        var parts = path.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        var query = Query(path);

        Ui.Post(() =>
        {
            // GET /health — or GET /.
            if (parts.Length == 0 || (parts.Length == 1 && parts[0] == "health"))
            {
                // Matched regardless of method, so POST / or POST /health gets 405 rather than
                // falling through to the 404 at the end.
                if (method != "GET") { reply(405, Err("Health status requires GET")); return; }
                reply(200, new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["kind"] = "evvirio",
                    ["version"] = Settings.AppVersion,
                    ["agent"] = Settings.AgentApiBase,
                    ["bridge"] = BridgeState(),
                    ["viewed_conversation"] = pane.ViewedConversation ?? "",
                    ["sessions"] = pane.SessionSummaries(null),
                    ["downloads_supported"] = true,
                    ["agent_tabs"] = pane.AgentTabCount,
                    ["tab_limit"] = Settings.MaxAgentTabs
                });
                return;
            }

            // GET /sessions — the caller's own tabs only (API contract).
            if (method == "GET" && parts.Length == 1 && parts[0] == "sessions")
            {
                reply(200, new Dictionary<string, object>
                {
                    ["sessions"] = pane.SessionSummaries(caller?.Key)
                });
                return;
            }

            // POST /session — new agent-owned tab: {url?}. The tab opens without
            // switching the active tab or revealing the pane, and takes ownership
            // from the caller headers.
            if (method == "POST" && parts.Length == 1 && parts[0] == "session")
            {
                // The tab is created before the url is read, so a POST without a url still opens
                // an empty tab owned by the caller.
                var tab = pane.CreateTab(null, null, caller, activate: false, revealPane: false);
                pane.AgentTouched(tab, explicitSession: true);
                var track = Tracking(tab, caller, reply);
                var target = Json.Str(json, "url");
                if (!string.IsNullOrEmpty(target))
                {
                    // The reply waits for the navigation callback and then the title lookup, and
                    // carries any certificate block and download metadata. The same shape is used
                    // by the navigate action in Handle.
                    tab.Navigate(target, delivered =>
                        tab.CurrentTitle(title => track(200, WithCertificateBlock(tab, tab.Downloads.AddingMetadata(new Dictionary<string, object>
                        {
                            ["session_id"] = tab.Id, ["ok"] = delivered,
                            ["url"] = tab.Url, ["title"] = title
                        })))), 25);
                }
                else
                {
                    track(200, new Dictionary<string, object>
                    {
                        ["session_id"] = tab.Id, ["ok"] = true, ["url"] = tab.Url
                    });
                }
                return;
            }

            // POST /task — the absent autonomous mode fails so callers retain control and retry.
            if (method == "POST" && parts.Length == 1 && parts[0] == "task")
            {
                reply(501, new Dictionary<string, object>
                {
                    ["error"] = "This browser (Bratania for Windows) has no autonomous task mode. " +
                                "Drive it step by step: navigate → read → click/type by ref → screenshot. " +
                                "Start with action=navigate (omit session_id to open a new tab)."
                });
                return;
            }

            // Action routes address a tab by id — mandatory (contract: explicit
            // session_id on every follow-up call, no silent fallback to the
            // viewed tab).
            if (parts.Length >= 2 && parts[0] == "session")
            {
                // The method check comes before the tab lookup, so a GET to a write action on a
                // nonexistent tab reports 405, not 404. Actions outside WriteActions are not
                // method-checked here.
                if (parts.Length == 3 && WriteActions.Contains(parts[2]) && method != "POST")
                {
                    reply(405, Err("Wrong HTTP method for this browser action"));
                    return;
                }
                var id = parts[1];
                var tab = pane.Tab(id);
                if (tab == null)
                {
                    // ClosedByLimitNote is tried first, so a tab closed by the tab limit gets that
                    // explanation instead of the generic "no such session" text.
                    reply(404, new Dictionary<string, object>
                    {
                        ["error"] = pane.ClosedByLimitNote(id) ??
                                    $"no such session {id}; open one with POST /session or navigate without session_id"
                    });
                    return;
                }
                // Per-conversation tabs: never reach into another conversation's
                // session (409 carries the contract note).
                if (caller != null && tab.Owner is { } owner && owner.Key != caller.Key)
                {
                    reply(409, new Dictionary<string, object>
                    {
                        ["error"] = $"tab {id} belongs to another conversation ({owner.Label}) — use one of your own tabs (GET /sessions) or open one with POST /session"
                    });
                    return;
                }
                if (method == "DELETE" && parts.Length == 2)
                {
                    // Closes the tab directly without Tracking, so no in-flight count is taken for
                    // this request.
                    pane.CloseTab(id);
                    reply(200, new Dictionary<string, object> { ["ok"] = true, ["session_id"] = id });
                    return;
                }
                // DELETE on the bare session path has been handled above. Any other two-part or
                // four-plus-part path is unknown at this point.
                if (parts.Length != 3)
                {
                    reply(404, new Dictionary<string, object> { ["error"] = $"unknown route {method} {path}" });
                    return;
                }
                // A navigate on a still-unowned tab (e.g. the user's first tab)
                // claims it for the calling conversation.
                if (parts[2] == "navigate" && tab.Owner == null && caller != null)
                    tab.Owner = caller;
                // Runs for every dispatched action after the routing checks, just before the
                // action itself.
                pane.AgentTouched(tab, explicitSession: false);
                Handle(parts[2], method, tab, json, query,
                    Tracking(tab, caller, reply));
                return;
            }

            reply(404, new Dictionary<string, object> { ["error"] = $"unknown route {method} {path}" });
        });
    }

    /// <summary>
    /// Copies the block's entries into the result and overwrites any keys the result already had.
    /// The same dictionary is returned for chaining.
    /// </summary>
    private static Dictionary<string, object> WithCertificateBlock(
        BrowserTab tab, Dictionary<string, object> result)
    {
        if (tab.CertificateBlock is { } detail)
        {
            foreach (var entry in detail)
                result[entry.Key] = entry.Value;
        }
        return result;
    }

    private void Handle(string action, string method, BrowserTab tab, Dictionary<string, object> json,
                        Dictionary<string, string> query, Reply originalReply)
    {
        // While a TLS certificate block is on the tab, only navigation and the
        // window controls go through, so the page can leave the affected origin;
        // every other action refuses.
        if (tab.CertificateBlock is { } block && action is not ("navigate" or "back"
            or "pause" or "resume" or "show"))
        {
            // Answers with a copy of the block entries as the 409 body, skipping the metadata
            // wrapper below.
            originalReply(409, new Dictionary<string, object>(block));
            return;
        }

        // Every object answer carries the tab's download metadata and any
        // certificate block.
        Reply reply = (status, obj) =>
        {
            // Non-dictionary answers such as null pass through untouched. Dictionaries are changed
            // in place before the original callback sees them.
            if (obj is Dictionary<string, object> result)
            {
                tab.Downloads.AddingMetadata(result);
                if (tab.CertificateBlock != null)
                    WithCertificateBlock(tab, result);
            }
            originalReply(status, obj);
        };

        switch (action)
        {
            case "downloads":
                // This entry point accepts only GET. The download metadata itself is added by the
                // reply wrapper.
                if (method != "GET") { reply(405, Err("Downloads status requires GET")); return; }
                reply(200, new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["session_id"] = tab.Id
                });
                break;
            case "navigate":
                var url = Json.Str(json, "url");
                if (string.IsNullOrEmpty(url)) { reply(400, Err("url required")); return; }
                // The navigation callback's flag becomes "ok", so a navigation that did not
                // complete still answers 200 with ok false.
                tab.Navigate(url, delivered => tab.CurrentTitle(title => reply(200,
                    new Dictionary<string, object>
                    {
                        ["ok"] = delivered,
                        ["session_id"] = tab.Id, ["url"] = tab.Url, ["title"] = title
                    })), 25);
                break;

            case "screenshot":
                // Fire-and-forget. ScreenshotAsync catches its own exceptions and always replies.
                _ = ScreenshotAsync(tab, query, reply);
                break;

            // ── page control routes ──────────────────────────────────────────
            case "click":
            {
                // Approach the target with the cursor, click through the page
                // script, then settle and report the page.
                var target = new Dictionary<string, object>();
                var cr = Json.Str(json, "ref");
                var cs = Json.Str(json, "selector");
                var cx = Json.Num(json, "x");
                var cy = Json.Num(json, "y");
                // Precedence: ref, then selector, then x and y (both required). A body with only x
                // gives 400.
                if (cr != null) target["ref"] = cr;
                else if (cs != null) target["selector"] = cs;
                else if (cx != null && cy != null) { target["x"] = cx.Value; target["y"] = cy.Value; }
                else { reply(400, Err("click needs ref, selector or x/y")); return; }
                pane.CursorApproach(tab, target, typing: false, proceed: () =>
                    EvalJsonAsync(tab, PageScripts.Click(target), res =>
                        tab.Settle(() =>
                        {
                            res["url"] = tab.Url;
                            res["title"] = tab.Title;
                            reply(200, res);
                        }, 0.4, 10)));
                break;
            }

            case "type":
            {
                var target = new Dictionary<string, object>();
                var tr = Json.Str(json, "ref");
                var ts = Json.Str(json, "selector");
                var text = Json.Str(json, "text") ?? "";
                // With neither ref nor selector, the target stays empty and is still passed to the
                // cursor and page script.
                if (tr != null) target["ref"] = tr;
                else if (ts != null) target["selector"] = ts;
                // submit defaults to false and clear to true, so by default the field is emptied
                // before the text goes in.
                var submit = Json.Bool(json, "submit", false);
                var clear = Json.Bool(json, "clear", true);
                // Approach the field with the cursor, type through the page
                // script, then settle (longer after a submit) and report the URL.
                pane.CursorApproach(tab, target, typing: true, proceed: () =>
                    EvalJsonAsync(tab, PageScripts.Type(target, text, submit, clear),
                                  res => tab.Settle(() =>
                                  {
                                      res["url"] = tab.Url;
                                      reply(200, res);
                                  }, submit ? 0.6 : 0.1, 10)));
                break;
            }

            case "key":
                // The key name is handed to the page script as given, with no validation here.
                var keyName = Json.Str(json, "key");
                if (keyName == null) { reply(400, Err("key required")); return; }
                EvalJsonAsync(tab, PageScripts.Key(keyName),
                              res => tab.Settle(() =>
                              {
                                  res["url"] = tab.Url;
                                  reply(200, res);
                              }, 0.4, 10));
                break;

            case "scroll":
                // Missing offsets default to dx 0 and dy 600.
                EvalJsonAsync(tab, PageScripts.Scroll(Json.Int(json, "dx", 0), Json.Int(json, "dy", 600)),
                              res => reply(200, res));
                break;

            case "read":
                EvalJsonAsync(tab, PageScripts.Read, res => reply(200, res));
                break;

            case "text":
                // A missing or unparsable "max" query value falls back to 20000.
                var max = int.TryParse(query.GetValueOrDefault("max"), out var m) ? m : 20000;
                EvalJsonAsync(tab, PageScripts.Text(max), res => reply(200, res));
                break;

            case "html":
                // Already enforced in Route through WriteActions. This second check keeps Handle
                // consistent if called by another path.
                if (method != "POST") { reply(405, Err("HTML reads require POST")); return; }
                _ = HtmlSnapshotAsync(tab, json, reply);
                break;

            case "eval":
                // Contract: "obj is the raw return value" — the snippet's JSON
                // becomes a real value (object/list/scalar/null), not a string.
                var js = Json.Str(json, "js");
                if (js == null) { reply(400, Err("js required")); return; }
                // Unlike the other page routes, this one uses EvalRawAsync, so the reply's result
                // holds the script value rather than a merged object.
                EvalRawAsync(tab, js, reply);
                break;

            // ── control ──────────────────────────────────────────────────────
            case "pause":
            case "resume":
                reply(200, new Dictionary<string, object>
                {
                    ["ok"] = true, ["note"] = "no-op on Bratania for Windows — the user can always take over in the window"
                });
                break;

            case "show":
                // Contract: bring the tab to the window's front — reveal the pane,
                // make it the viewed tab — and return the resulting page state with
                // the present behaviour an agent may act on.
                var pres = pane.Present(tab);
                reply(200, new Dictionary<string, object>
                {
                    ["ok"] = true, ["session_id"] = tab.Id, ["url"] = tab.Url, ["title"] = tab.Title,
                    ["shown"] = pres.Shown, ["viewed"] = pres.Viewed,
                    ["pane_visible"] = pres.PaneVisible, ["app_active"] = pres.AppActive
                });
                break;

            case "back":
                var core = tab.View.CoreWebView2;
                // With no history, or before the WebView is initialized, this settles and reports
                // the current URL without moving.
                if (core is { CanGoBack: true }) core.GoBack();
                tab.Settle(() => reply(200, new Dictionary<string, object>
                    { ["ok"] = true, ["url"] = tab.Url }), 0.4, 10);
                break;

            default:
                // Reached for any third segment not handled above, e.g. "/session/abc/zoom" gives
                // "unknown action zoom".
                reply(404, Err($"unknown action {action}"));
                break;
        }
    }

    /// <summary>
    /// The uniform error shape for all failure replies: a single "error" key.
    /// </summary>
    private static Dictionary<string, object> Err(string m) => new() { ["error"] = m };

    /// Run the HTML snapshot script in the tab's isolated world and deliver its
    /// JSON object; anything else is an invalid snapshot.
    private static async Task HtmlSnapshotAsync(BrowserTab tab, Dictionary<string, object> json, Reply reply)
    {
        try
        {
            // The snapshot script receives the whole request body. Only a JSON object is accepted
            // as the result.
            using var doc = System.Text.Json.JsonDocument.Parse(await tab.EvaluateIsolatedAsync(HTMLSnapshot.Script(json)));
            if (Json.ToClr(doc.RootElement) is Dictionary<string, object> snapshot)
                reply(200, snapshot);
            else
                reply(500, Err("Invalid HTML snapshot response"));
        }
        catch (System.Text.Json.JsonException) { reply(500, Err("Invalid HTML snapshot response")); }
        catch (Exception e)
        {
            // Failures other than JSON parsing (e.g. script evaluation errors) answer 200 with ok
            // false, matching the other page routes' error shape.
            reply(200, new Dictionary<string, object> { ["ok"] = false, ["error"] = e.Message });
        }
    }

    /// Run a page script and deliver its string result parsed as a JSON object —
    /// both structured reads (role routes) and plain text output use this, so the
    /// string-or-object JSON join is one path instead of several.
    private static async Task EvalJsonAsync(BrowserTab tab, string js,
                                            Action<Dictionary<string, object>> done)
    {
        try
        {
            var core = tab.View.CoreWebView2;
            // A tab whose WebView has not finished creating its core answers ok false through done
            // instead of throwing.
            if (core == null) { done(new() { ["ok"] = false, ["error"] = "the tab is still starting" }); return; }
            var res = await core.ExecuteScriptWithResultAsync(js);
            // A script exception is reported as ok false with its message. The reply status set by
            // the caller stays 200.
            if (!res.Succeeded) { done(new() { ["ok"] = false, ["error"] = res.Exception?.Message ?? "script failed" }); return; }
            done(UnwrapScriptResult(res.ResultAsJson));
        }
        catch (Exception e) { done(new() { ["ok"] = false, ["error"] = e.Message }); }
    }

    /// <summary>
    /// Cases: empty or "null" gives a null result. A JSON string that parses to a non-empty object
    /// becomes that object, e.g. a script returning JSON.stringify({a:1}) yields {a:1}. Any other
    /// string, such as "hello", gives {ok:true,result:"hello"}. An object is converted directly. A
    /// number 5 gives {ok:true,result:5}. Unparsable text becomes the raw result.
    /// </summary>
    private static Dictionary<string, object> UnwrapScriptResult(string? resultAsJson)
    {
        if (string.IsNullOrEmpty(resultAsJson) || resultAsJson == "null")
            return new Dictionary<string, object> { ["ok"] = true, ["result"] = null! };

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(resultAsJson);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var text = doc.RootElement.GetString();
                var obj = Json.ParseObject(text);
                // An empty dictionary is taken as "not an object", so the text is kept as the
                // result.
                return obj.Count > 0 ? obj : new Dictionary<string, object> { ["ok"] = true, ["result"] = text! };
            }
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                return Json.ToClr(doc.RootElement) as Dictionary<string, object> ?? new Dictionary<string, object> { ["ok"] = true };
            return new Dictionary<string, object> { ["ok"] = true, ["result"] = Json.ToClr(doc.RootElement) };
        }
        catch { return new Dictionary<string, object> { ["ok"] = true, ["result"] = resultAsJson }; }
    }

    /// Execute raw page JavaScript. The script's value is parsed back into a
    /// real CLR value, so obj is the value itself — not its JSON text.
    private static async Task EvalRawAsync(BrowserTab tab, string js, Reply reply)
    {
        try
        {
            var core = tab.View.CoreWebView2;
            if (core == null) { reply(200, new Dictionary<string, object> { ["ok"] = false, ["error"] = "the tab is still starting" }); return; }
            var res = await core.ExecuteScriptWithResultAsync(js);
            if (!res.Succeeded)
            {
                reply(200, new Dictionary<string, object> { ["ok"] = false, ["error"] = res.Exception?.Message ?? "script failed" });
                return;
            }
            object? value = null;
            try
            {
                // A null ResultAsJson is treated as JSON null, giving a null result. Text that
                // does not parse becomes the raw string.
                using var doc = System.Text.Json.JsonDocument.Parse(res.ResultAsJson ?? "null");
                value = Json.ToClr(doc.RootElement);
            }
            catch { value = res.ResultAsJson; }
            // The value is always wrapped under "result", so scalars, lists and null all fit the
            // dictionary reply.
            reply(200, new Dictionary<string, object> { ["ok"] = true, ["result"] = value });
        }
        catch (Exception e)
        {
            reply(200, new Dictionary<string, object> { ["ok"] = false, ["error"] = e.Message });
        }
    }

    /// CapturePreview paints the live page at the view's size; an optional
    /// width downscales the picture before it is encoded.
    private static async Task ScreenshotAsync(BrowserTab tab, Dictionary<string, string> query, Reply reply)
    {
        try
        {
            var core = tab.View.CoreWebView2;
            // Unlike the page-script routes, a tab still starting gives status 500 here.
            if (core == null) { reply(500, Err("the tab is still starting")); return; }
            var format = (query.GetValueOrDefault("format") ?? "").ToLowerInvariant();
            bool jpeg = format is "jpeg" or "jpg";
            // Width is honoured only between 200 and 4000. "100" or non-numeric text yields null,
            // and the capture keeps its native size.
            double? want = double.TryParse(query.GetValueOrDefault("width"), out var wdt) && wdt >= 200 && wdt <= 4000 ? wdt : null;

            BrowserTab.KeepVisibleToChromium(tab.View);
            var stream = new MemoryStream();
            var capture = core.CapturePreviewAsync(jpeg ? WV2.CoreWebView2CapturePreviewImageFormat.Jpeg
                                                       : WV2.CoreWebView2CapturePreviewImageFormat.Png, stream);
            // Races the capture against 20 s. On timeout the capture task is left running and the
            // client gets 504.
            if (await Task.WhenAny(capture, Task.Delay(TimeSpan.FromSeconds(20))) != capture)
            {
                ControlServer.LogLine($"[tab {tab.Id}] screenshot: no picture within 20 s");
                reply(504, Err("the page did not render a screenshot within 20 s; try again, or read the page instead"));
                return;
            }
            await capture;
            using (stream)
            {
                stream.Position = 0;
                byte[] bytes;
                int iw, ih;
                using (var img = Drawing.Image.FromStream(stream))
                {
                    // Downscales only. A requested width at or above the image width keeps the
                    // original bytes. A 1600×900 capture with width=800 gives 800 and round(900 ×
                    // 0.5) = 450, and the height is never below 1.
                    if (want is { } width && img.Width > width)
                    {
                        iw = (int)Math.Round(width);
                        ih = Math.Max(1, (int)Math.Round(img.Height * (width / img.Width)));
                        bytes = Resize(img, iw, ih, jpeg);
                    }
                    else
                    {
                        iw = img.Width; ih = img.Height;
                        // The captured encoding is returned unchanged when no resize applies.
                        bytes = stream.ToArray();
                    }
                }
                reply(200, new Dictionary<string, object>
                {
                    ["url"] = tab.Url,
                    ["title"] = tab.Title,
                    ["width"] = iw,
                    ["height"] = ih,
                    ["media_type"] = jpeg ? "image/jpeg" : "image/png",
                    ["screenshot_base64"] = Convert.ToBase64String(bytes)
                });
            }
        }
        catch (Exception e) { reply(500, Err(e.Message)); }
    }

    /// <summary>
    /// Draws into a new bitmap with high-quality bicubic filtering, then re-encodes in the
    /// requested format.
    /// </summary>
    private static byte[] Resize(Drawing.Image src, int w, int h, bool jpeg)
    {
        using var bmp = new Drawing.Bitmap(w, h);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(src, 0, 0, w, h);
        }
        using var stream = new MemoryStream();
        if (jpeg)
        {
            // First throws if no JPEG encoder is registered. ScreenshotAsync catches that and
            // answers 500.
            var enc = Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == Imaging.ImageFormat.Jpeg.Guid);
            using var ep = new Imaging.EncoderParameters(1);
            // JPEG quality is fixed at 80 for resized captures. Unresized JPEGs keep the capture's
            // own encoding.
            ep.Param[0] = new Imaging.EncoderParameter(Imaging.Encoder.Quality, 80L);
            bmp.Save(stream, enc, ep);
        }
        else bmp.Save(stream, Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// Parse "?max=12000&format=jpeg" into a dictionary of query values.
    public static Dictionary<string, string> Query(string path)
    {
        var q = new Dictionary<string, string>();
        var i = path.IndexOf('?');
        if (i < 0) return q;
        // Empty pairs from "&&" are skipped. Only the first "=" splits, so "a=b=c" maps a to
        // "b=c".
        foreach (var pair in path[(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            // A pair with no name, such as "=x", is ignored. A later duplicate name overwrites the
            // earlier one.
            if (kv[0].Length == 0) continue;
            // Only values are percent-decoded, not names. "?width=800&flag" gives width "800" and
            // flag "".
            q[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
        }
        return q;
    }
}
