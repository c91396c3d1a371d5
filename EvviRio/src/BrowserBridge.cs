using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvviRio;

/// <summary>
/// Carries agenda actions across a trust boundary that cannot do them itself.
///
/// The agent cannot reach the site with the user's own login, so it queues a
/// request as a browser-bridge job and waits. This long-polls for one, performs
/// it under the host's real identity, and hands the reply back with the same
/// status and body the agent would have produced itself. A job that is never
/// acknowledged is left for the agent's own session.
/// </summary>
public sealed class BrowserBridge
{
    /// <summary>Longer than the agent's hold, so there is always one poll parked
    /// there and a job queued now cannot wait out a gap between requests.</summary>
    public static readonly TimeSpan PollWait = TimeSpan.FromSeconds(35);

    /// <summary>No poll completing for this long means the loop is wedged - a
    /// send whose outcome nobody learned, a computer coming out of sleep, a
    /// socket swallowed by a VPN. The loop is then restarted and this says
    /// why, rather than leaving the bridge reporting that it is connected.</summary>
    public static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(75);

    private readonly ControlServer _server;
    private readonly HttpClient _http;
    private bool _running;

    private int _generation;
    private CancellationTokenSource? _loop;
    private System.Windows.Forms.Timer? _watchdog;

    /// <summary>Called on the UI thread when the connection changes.</summary>
    public Action<bool>? OnState;

    public bool Connected { get; private set; }
    public int LastStatus { get; private set; }

    /// <summary>Seconds since the last completed poll.</summary>
    public double PollAgeSeconds => (DateTime.UtcNow - _lastPollCompleted).TotalSeconds;

    private DateTime _lastPollCompleted = DateTime.UtcNow;
    private string _lastProblem = "";

    /// <summary>The agent's per-client rule reads this header, so per-client back-off
    /// cannot cost the client a back-off it did not earn.</summary>
    public string ClientId { get; } = Settings.BridgeClientId;

    /// <param name="server">The same dispatcher the loopback port uses, so the request
    /// is indistinguishable from one the agent made itself.</param>
    public BrowserBridge(ControlServer server)
    {
        _server = server;
        var h = new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false, // a 30x is an answer, not somewhere to go
            ServerCertificateCustomValidationCallback = AgentTrust.CheckCertificate,
        };
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(40) };
    }

    /// <summary>Start polling. Safe to call twice.</summary>
    public void Start()
    {
        if (_running) return;
        _running = true;
        RestartLoop();

        // Restart the loop when no poll has completed for too long.
        _watchdog = new System.Windows.Forms.Timer { Interval = 15_000 };
        _watchdog.Tick += (_, _) => CheckStall();
        _watchdog.Start();
    }

    /// <summary>Stop polling and drop the connection.</summary>
    public void Stop()
    {
        _running = false;
        _generation++;
        try { _loop?.Cancel(); } catch { }
        _watchdog?.Dispose();
        _watchdog = null;
        SetConnected(false, "stopped");
    }

    /// <summary>Throw away the poll and open a fresh one.</summary>
    public void Reconnect()
    {
        SetConnected(false, "reconnecting");
        LastStatus = 0;
        RestartLoop();
    }

    private void RestartLoop()
    {
        _generation++;
        try { _loop?.Cancel(); } catch { }
        _lastPollCompleted = DateTime.UtcNow;
        if (!_running) return;
        _loop = new CancellationTokenSource();
        Loop(_generation, _loop.Token);
    }

    private void CheckStall()
    {
        if (!_running) return;
        if (PollAgeSeconds <= StallAfter.TotalSeconds) return;
        ControlServer.LogLine("[bridge] no poll completed for " + (int)PollAgeSeconds + " s - restarting the loop");
        SetConnected(false, "stalled");
        RestartLoop();
    }

    private static string Base => Settings.AgentApiBase;

    private void SetConnected(bool v, string why)
    {
        if (Connected == v) return;
        Connected = v;
        ControlServer.LogLine(v
            ? "[bridge] connected to " + Base + " as " + ClientId
            : "[bridge] not connected: " + why);
        Ui.Post(() => OnState?.Invoke(v));
    }

    /// <summary>Say a problem once, not on every loop. A server that answers "no" is
    /// not the same thing as a network that cannot reach it, and the user needs to
    /// be able to tell them apart.</summary>
    private void NoteProblem(string text)
    {
        if (text == _lastProblem) return;
        _lastProblem = text;
        ControlServer.LogLine("[bridge] " + text);
    }

    /// <summary>
    /// One loop instance per generation: every await is followed by a staleness check, so a
    /// superseded loop exits instead of racing the fresh one for jobs or connection state.
    /// </summary>
    private async Task Loop(int gen, CancellationToken ct)
    {
        // Stale when stopped, restarted (generation moved on) or cancelled; any one of the three
        // ends this loop.
        bool Stale() => !_running || gen != _generation || ct.IsCancellationRequested;
        while (!Stale())
        {
            var agent = Base; // read per loop, so a change of login takes hold
            if (string.IsNullOrEmpty(agent) || !Uri.TryCreate(agent + "/ui/api/browser-bridge/poll", UriKind.Absolute, out var url))
            {
                SetConnected(false, "no agent configured");
                _lastPollCompleted = DateTime.UtcNow;   // an idle wait, not a stall
                if (!await Wait(5, ct)) return;
                continue;
            }

            // Asked before every open, not once at the start, so a new login takes hold.
            var cookie = await Cookies.HeaderForAsync(agent);
            if (Stale()) return;
            if (cookie == null)
            {
                // No Bratania session means no identity to carry, so there is
                // nothing for this to do - not a fault to report.
                SetConnected(false, "not signed in to the agent");
                _lastPollCompleted = DateTime.UtcNow;   // an idle wait, not a stall
                if (!await Wait(3, ct)) return;
                continue;
            }

            SetConnected(true, "");
            // Linked to the loop token so a restart also aborts the parked request, with the hold
            // capped at PollWait (35 s), below the 40 s client timeout.
            var poll = CancellationTokenSource.CreateLinkedTokenSource(ct);
            poll.CancelAfter(PollWait);
            string? payload = null;
            using (poll)
            {
                HttpResponseMessage resp;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("Cookie", cookie);
                    // The agent answers only a request that can carry this header -
                    // one an HTML form cannot.
                    req.Headers.TryAddWithoutValidation("X-Bratania-Bridge-Ack", "1");
                    req.Headers.TryAddWithoutValidation("X-Bratania-Bridge-Client", ClientId);
                    resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, poll.Token);
                    if (resp.StatusCode == HttpStatusCode.OK)
                        payload = await resp.Content.ReadAsStringAsync(poll.Token);
                }
                catch (OperationCanceledException)
                {
                    // Our own hold expiring: go around again.
                    if (Stale()) break;
                    // A timed-out hold still counts as a completed poll, so the watchdog does not
                    // treat normal idle cycling as a stall.
                    _lastPollCompleted = DateTime.UtcNow;
                    continue;
                }
                catch (Exception ex)
                {
                    if (Stale()) break;
                    // Marked as completed so the watchdog leaves the 3 s retry cycle alone;
                    // repeated identical failures are logged once through NoteProblem.
                    _lastPollCompleted = DateTime.UtcNow;
                    NoteProblem("poll failed: " + (ex.InnerException?.Message ?? ex.Message));
                    SetConnected(false, ex.InnerException?.Message ?? ex.Message);
                    if (!await Wait(3, ct)) break;
                    continue;
                }

                // A response arriving after a restart belongs to a loop that no longer owns the
                // bridge, so it is dropped unread.
                if (Stale()) { resp.Dispose(); break; }
                _lastPollCompleted = DateTime.UtcNow;
                using (resp)
                {
                    LastStatus = (int)resp.StatusCode;
                    switch ((int)resp.StatusCode)
                    {
                        case 204: // nothing queued - ask again immediately
                            _lastProblem = "";
                            SetConnected(true, "");
                            continue;
                        case 200:
                            _lastProblem = "";
                            SetConnected(true, "");
                            var job = Json.ParseObject(payload);
                            // Not awaited: the job's ack, perform and reply run alongside, and the
                            // loop goes straight back to parking a poll. An empty or unparsable
                            // job object is ignored.
                            if (job.Count > 0) _ = RunAsync(job); // reply on its own, then poll again
                            continue;
                        // A 401 keeps looping rather than stopping, so signing in again is picked
                        // up on a later pass without a restart.
                        case 401: // signed out mid-flight - poll again and see
                            SetConnected(false, "the agent answered 401 - sign in again");
                            if (!await Wait(4, ct)) return;
                            continue;
                        default:
                            NoteProblem("poll answered HTTP " + (int)resp.StatusCode);
                            if (!await Wait(3, ct)) return;
                            continue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false only when cancelled, letting callers end the loop instead of continuing after
    /// a restart or stop.
    /// </summary>
    private static async Task<bool> Wait(double seconds, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>What the agent said about one job, as far as deciding what to do next
    /// goes.</summary>
    public enum AckVerdict
    {
        /// <summary>The agent claimed it - perform it, then reply.</summary>
        Accepted,
        /// <summary>The agent had given up on it - say so, do not perform it.</summary>
        Withdrawn,
        /// <summary>The agent cannot hand work back - an answer, not an outage.</summary>
        Legacy,
        /// <summary>We could not tell - do not perform it.</summary>
        Failed,
    }

    /// <summary>Decide what one acknowledgement answer means. Kept free of the network so the
    /// classification is testable.</summary>
    public static AckVerdict Verdict(int status, string body, bool error)
    {
        // Transport errors never count as acceptance, so an unsure claim never leads to performing
        // the job.
        if (error) return AckVerdict.Failed;
        // 404 and 405 mark an agent without the ack endpoint; this is treated as an answer, not a
        // failure.
        if (status == 404 || status == 405) return AckVerdict.Legacy;
        // Any other non-200, or a blank 200, cannot be read as acceptance.
        if (status != 200 || string.IsNullOrWhiteSpace(body)) return AckVerdict.Failed;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return AckVerdict.Failed;
            // Only a JSON object with "ok": true accepts; "ok": false, a missing "ok", or a
            // non-boolean value all mean withdrawn.
            return doc.RootElement.TryGetProperty("ok", out var ok)
                   && ok.ValueKind == JsonValueKind.True
                ? AckVerdict.Accepted
                : AckVerdict.Withdrawn;
        }
        catch
        {
            return AckVerdict.Failed;
        }
    }

    /// <summary>Whether a reply that did not go through is worth sending again.</summary>
    public static bool ReplyShouldRetry(int status, bool failed, int attempt) =>
        attempt < 4 && (failed || status == 0 || status >= 500 || status == 429);

    /// <summary>How long to wait before restating a reply that did not go through.</summary>
    public static TimeSpan ReplyBackoff(int attempt) =>
        TimeSpan.FromSeconds(new[] { 1, 2, 4 }[Math.Min(attempt, 3) - 1]);

    private async Task RunAsync(Dictionary<string, object?> job)
    {
        // Missing fields fall back to an empty id, GET and "/", so a malformed job still gets a
        // well-formed acknowledgement.
        var id = Json.Str(job, "id") ?? "";
        var method = Json.Str(job, "method") ?? "GET";
        var path = Json.Str(job, "path") ?? "/";

        // The request body goes over in the job's `body` envelope.
        byte[] body = Array.Empty<byte>();
        // An object body is re-serialised to UTF-8 JSON and null becomes "{}"; any other value
        // type, or a missing key, leaves the body empty.
        if (job.TryGetValue("body", out var rawBody))
        {
            if (rawBody is Dictionary<string, object?> obj)
                body = Encoding.UTF8.GetBytes(Json.Serialize(obj));
            else if (rawBody is null)
                body = Encoding.UTF8.GetBytes("{}");   // null means "no body", not an error
        }

        // Header names are lower-cased so lookups are case-insensitive; a later duplicate
        // differing only in case overwrites an earlier one, and non-string values are dropped.
        var headers = new Dictionary<string, string>();
        if (job.TryGetValue("headers", out var rawHeaders) && rawHeaders is Dictionary<string, object?> hs)
            foreach (var kv in hs)
                if (kv.Value is string s) headers[kv.Key.ToLowerInvariant()] = s;

        // Claim it first. An acknowledgement that fails or times out means the agent still
        // owns the job and will withdraw it and perform the action itself — performing on a
        // failed acknowledgement is exactly how something runs twice. So: only perform on an
        // answer we can read as acceptance, and only then reply.
        var (ackStatus, ackBody, ackErr) = await PostAsync(
            "/ui/api/browser-bridge/ack", "{\"id\":" + JsonString(id) + "}");

        // Legacy falls through with Accepted: an agent that cannot withdraw work is taken as
        // handing the job over.
        switch (Verdict(ackStatus, ackBody, ackErr != null))
        {
            case AckVerdict.Withdrawn:
                // The agent ran it itself. Performing it now would run it twice.
                ControlServer.LogLine("[bridge] " + method + " " + path
                    + ": the agent withdrew job " + id + " before it ran");
                return;
            case AckVerdict.Failed:
                ControlServer.LogLine("[bridge] " + method + " " + path + ": could not acknowledge job "
                    + id + " (" + (ackErr?.Message ?? "HTTP " + ackStatus) + ") - not run");
                return;
        }

        // Performed on the UI thread, like every request at the loopback port.
        Ui.Post(() => _server.Perform(method, path, body, headers, (status, obj) =>
            _ = ReplyAsync(id, status, Json.Serialize(obj))));
    }

    // A reply is the one answer the agent is waiting on. Send it once and a single
    // dropped connection strands the request until that long-poll times out. Hence the
    // retries. Only the transport and real faults are retried - a 404 or 409 is the
    // answer, and saying it again cannot make it better.
    private async Task ReplyAsync(string id, int status, string bodyJson, int attempt = 1)
    {
        // bodyJson is spliced in raw, so it must already be valid JSON; the id goes through
        // JsonString so that quotes in it stay escaped.
        var payload = "{\"id\":" + JsonString(id) + ",\"status\":" + status + ",\"body\":" + bodyJson + "}";
        var (replyStatus, replyBody, replyError) = await PostAsync("/ui/api/browser-bridge/reply", payload);
        if (ReplyShouldRetry(replyStatus, replyError != null, attempt))
        {
            ControlServer.LogLine("[bridge] reply to job " + id + " failed ("
                + (replyError?.Message ?? "HTTP " + replyStatus) + "), attempt " + attempt + " - retrying");
            // Recursion depth is bounded by ReplyShouldRetry's attempt cap.
            await Task.Delay(ReplyBackoff(attempt));
            await ReplyAsync(id, status, bodyJson, attempt + 1);
        }
        else if (replyError != null || replyStatus != 200)
        {
            // Gave up. The job must not be answered twice, and there is nothing
            // that can be retried from here - say so rather than dying in silence.
            ControlServer.LogLine("[bridge] reply to job " + id + " lost ("
                + (replyError?.Message ?? "HTTP " + replyStatus) + ") - the agent will time out on it");
        }
        // The agent had already given up and handled it itself. Not a fault.
        else if (Verdict(replyStatus, replyBody, false) == AckVerdict.Withdrawn)
            ControlServer.LogLine("[bridge] reply to job " + id + " came too late - the agent had given up on it");
    }

    /// <summary>POST JSON to the agent with the host's own login. Returns the status, the body
    /// the agent answered with, and the error if the call did not complete. The body matters:
    /// a 200 that says what the agent decided is not the same answer as a blank one.</summary>
    private async Task<(int status, string body, Exception? error)> PostAsync(string path, string json)
    {
        var agent = Base;
        Uri? url;
        if (string.IsNullOrEmpty(agent) || !Uri.TryCreate(agent + path, UriKind.Absolute, out url))
            return (0, "", new InvalidOperationException("no agent configured"));
        try
        {
            var cookie = await Cookies.HeaderForAsync(agent);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-Bratania-Bridge-Client", ClientId);
            // The cookie is optional here, unlike the poll; without it the agent's own status
            // answer decides.
            if (cookie != null) req.Headers.TryAddWithoutValidation("Cookie", cookie);
            // Each POST has its own 20 s limit, shorter than the client's 40 s, and is independent
            // of the poll loop's cancellation.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await _http.SendAsync(req, cts.Token);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(cts.Token), null);
        }
        catch (Exception ex) { return (0, "", ex.InnerException ?? ex); }
    }

    /// <summary>
    /// Produces a quoted, escaped JSON string literal, e.g. ab"c becomes "ab\"c".
    /// </summary>
    public static string JsonString(string s) => JsonSerializer.Serialize(s);
}
