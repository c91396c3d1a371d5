// STAND-IN. This is not the Bratania agent server. It is a small stand-in for the outside program
// bratania-agent, written from what the desktop app calls, so the app has an agent to install, run,
// sign in to and bridge on this machine. It has no AI engine and no cloud: a conversation keeps what
// was written in it, and the "cloud" link is approved or denied on a page this server serves itself.
//
//   bratania-agent [serve] [--port N] [--data DIR] [--tls-host NAME]
//   bratania-agent version      prints the version
//   bratania-agent tui          says the terminal UI is not part of the stand-in
//
// DIR (default: BRATANIA_DATA_DIR, else this program's folder) holds config.json (port, webui_user,
// webui_password, provider, api_key, model, base_url, agent_name), chats/, cloud.json and
// browser-connection.log. Without config.json one is written with a generated password.
// It serves on 127.0.0.1: HTTPS when DIR/tls/cert.pem is there with its key in DIR/tls/cert.pfx
// (PKCS#12, empty password), plain HTTP otherwise. --tls-host NAME makes that pair with openssl
// for NAME when it is missing, so a second copy can play a remote agent.
//
// Endpoints: GET /health; /ui/ (sign-in page, POST /ui/login, chat page with #chatBody);
// /ui/api/chats[/<id>[/messages]]; /ui/api/session-files?action=download&chat=<id>;
// /ui/api/browser-bridge/{poll,ack,reply,enqueue,result}; /ui/api/cloud/{link/start,status,use-engine}
// with the verify page /ui/cloud/verify; /ui/api/browser-connection (GET, POST {action}).
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BrataniaAgentStandIn;

sealed class Request
{
    public string Method = "", Path = "", Query = "", Scheme = "http";
    public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = Array.Empty<byte>();
    public string Header(string n) => Headers.TryGetValue(n, out var v) ? v : "";
    public string Text => Encoding.UTF8.GetString(Body);
    public string Q(string k) => Pairs(Query).TryGetValue(k, out var v) ? v : "";
    public string Form(string k) => Pairs(Text).TryGetValue(k, out var v) ? v : "";
    public string Base => Scheme + "://" + Header("Host");
    public string Cookie(string name) => Header("Cookie").Split(';').Select(c => c.Trim().Split(new[] { '=' }, 2))
        .Where(kv => kv.Length == 2 && kv[0] == name).Select(kv => kv[1]).FirstOrDefault() ?? "";
    public JsonElement Json()
    {
        try { using var d = JsonDocument.Parse(Body.Length == 0 ? "{}" : Text); return d.RootElement.Clone(); }
        catch { using var d = JsonDocument.Parse("{}"); return d.RootElement.Clone(); }
    }
    public string J(string k) => Json() is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(k, out var v)
        ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()) : "";
    static Dictionary<string, string> Pairs(string s)
    {
        var d = new Dictionary<string, string>();
        foreach (var p in s.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p[0].Length > 0))
            d[Uri.UnescapeDataString(p[0].Replace('+', ' '))] = p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "";
        return d;
    }
}

sealed class Response
{
    public int Status = 200;
    public string Type = "application/json";
    public byte[] Body = Array.Empty<byte>();
    public List<string> Headers = new();
    public static Response Json(int status, object? o) => new() { Status = status, Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o)) };
    public static Response Raw(int status, string json) => new() { Status = status, Body = Encoding.UTF8.GetBytes(json) };
    public static Response Html(int status, string html) => new() { Status = status, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html) };
    public static Response Redirect(string to) => new() { Status = 303, Headers = { "Location: " + to } };
}

/// <summary>One browser-bridge job: queued, handed to a poll, claimed by an ack, answered by a
/// reply — or withdrawn when no ack came in time, as the agent then does the work itself.</summary>
sealed class Job
{
    public string Id = "", Method = "GET", Path = "/", Headers = "{}", Body = "null", State = "queued", Reply = "null";
    public int Status;
    public DateTime Deadline;
}

static class Agent
{
    static readonly string Version = typeof(Agent).Assembly.GetName().Version!.ToString(3);
    static readonly DateTime Started = DateTime.UtcNow;
    static readonly TimeSpan PollHold = TimeSpan.FromSeconds(30), AckWithin = TimeSpan.FromSeconds(20);
    const string SessionCookie = "bratania_session";
    static string Data = "";
    static readonly HashSet<string> Sessions = new();
    static readonly object Gate = new();
    static readonly Dictionary<string, Job> Jobs = new();
    static readonly Queue<Job> Queued = new();
    static readonly List<TaskCompletionSource<Job?>> Polls = new();
    static Dictionary<string, object?>? _pending;   // the cloud link waiting for its verify page

    static int Main(string[] args)
    {
        var cmd = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "serve";
        string Opt(string n) { var i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : ""; }
        if (cmd == "version") { Console.WriteLine(Version); return 0; }
        if (cmd == "tui") { Console.WriteLine("The terminal UI is not part of the bratania-agent stand-in; use the desktop app."); return 0; }
        if (cmd != "serve") { Console.Error.WriteLine("unknown command: " + cmd); return 2; }
        Data = Path.GetFullPath(Opt("--data") is { Length: > 0 } d ? d
            : Environment.GetEnvironmentVariable("BRATANIA_DATA_DIR") is { Length: > 0 } e ? e : AppDomain.CurrentDomain.BaseDirectory);
        Directory.CreateDirectory(Data);
        var config = Config();
        if (config.Count == 0)
        {
            config = new Dictionary<string, object?> { ["port"] = 18669, ["webui_user"] = "admin", ["webui_password"] = Token(9) };
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
            Console.WriteLine("wrote " + ConfigPath + ": sign in as admin / " + config["webui_password"]);
        }
        var port = int.TryParse(Opt("--port"), out var p) ? p : int.TryParse(Str(config, "port"), out p) ? p : 18669;
        if (Opt("--tls-host") is { Length: > 0 } host && !File.Exists(Path.Combine(Data, "tls", "cert.pem"))) MakeCertificate(host);
        X509Certificate2? cert = null;
        var pfx = Path.Combine(Data, "tls", "cert.pfx");
        if (File.Exists(Path.Combine(Data, "tls", "cert.pem")) && File.Exists(pfx)) cert = new X509Certificate2(pfx, "");
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (Exception ex) { Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + ex.Message); return 1; }
        Console.WriteLine($"bratania-agent stand-in v{Version} serving {(cert != null ? "https" : "http")}://127.0.0.1:{port}/ui/ from {Data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            _ = Task.Run(() => Serve(client, cert));
        }
    }

    static string ConfigPath => Path.Combine(Data, "config.json");
    static Dictionary<string, object?> Config() => ReadObject(ConfigPath);

    static Dictionary<string, object?> ReadObject(string path)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!.ToDictionary(kv => kv.Key, kv => (object?)kv.Value); }
        catch { return new Dictionary<string, object?>(); }
    }

    static string Str(Dictionary<string, object?> o, string k) => o.TryGetValue(k, out var v) && v != null
        ? (v is JsonElement { ValueKind: JsonValueKind.String } s ? s.GetString() ?? "" : v is JsonElement j ? j.GetRawText() : v.ToString() ?? "") : "";

    static string Token(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return string.Concat(b.Select(x => x.ToString("x2")));
    }

    /// <summary>A self-signed certificate for the host name, through openssl: cert.pem for the app's
    /// fingerprint check and cert.pfx (3DES, which Mono can read) for this server.</summary>
    static void MakeCertificate(string host)
    {
        var tls = Path.Combine(Data, "tls");
        Directory.CreateDirectory(tls);
        void Run(string a)
        {
            using var p = Process.Start(new ProcessStartInfo("openssl", a) { UseShellExecute = false, WorkingDirectory = tls, RedirectStandardError = true })!;
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) Console.Error.WriteLine("openssl " + a + ": " + err);
        }
        Run($"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 825 -subj /CN={host} -addext subjectAltName=DNS:{host},IP:127.0.0.1");
        Run("pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out cert.pfx -passout pass:");
    }

    // ── HTTP/1.1, one request per connection ─────────────────────────────────

    static async Task Serve(TcpClient client, X509Certificate2? cert)
    {
        using (client)
        {
            try
            {
                Stream s = client.GetStream();
                if (cert != null)
                {
                    var ssl = new SslStream(s);
                    await ssl.AuthenticateAsServerAsync(cert, false, System.Security.Authentication.SslProtocols.Tls12, false);
                    s = ssl;
                }
                var req = await Read(s, cert != null ? "https" : "http");
                if (req == null) return;
                Response resp;
                try { resp = await Route(req); }
                catch (Exception ex) { resp = Response.Json(500, new { error = ex.Message }); }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.Method} {req.Path} → {resp.Status}");
                var head = new StringBuilder($"HTTP/1.1 {resp.Status} {(HttpStatusCode)resp.Status}\r\nContent-Type: {resp.Type}\r\nContent-Length: {resp.Body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n");
                foreach (var h in resp.Headers) head.Append(h).Append("\r\n");
                var bytes = Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
                await s.WriteAsync(bytes, 0, bytes.Length);
                await s.WriteAsync(resp.Body, 0, resp.Body.Length);
                await s.FlushAsync();
            }
            catch (Exception ex) { Console.WriteLine("connection: " + (ex.InnerException?.Message ?? ex.Message)); }
        }
    }

    static async Task<Request?> Read(Stream s, string scheme)
    {
        var buf = new MemoryStream();
        var chunk = new byte[8192];
        int end;
        while ((end = IndexOfHeadEnd(buf)) < 0)
        {
            var n = await s.ReadAsync(chunk, 0, chunk.Length);
            if (n <= 0 || buf.Length > 65536) return null;
            buf.Write(chunk, 0, n);
        }
        var all = buf.ToArray();
        var lines = Encoding.UTF8.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;
        var req = new Request { Method = first[0], Scheme = scheme };
        var q = first[1].IndexOf('?');
        req.Path = q < 0 ? first[1] : first[1].Substring(0, q);
        req.Query = q < 0 ? "" : first[1].Substring(q + 1);
        foreach (var l in lines.Skip(1))
            if (l.IndexOf(':') is var c and > 0) req.Headers[l.Substring(0, c).Trim()] = l.Substring(c + 1).Trim();
        var length = int.TryParse(req.Header("Content-Length"), out var cl) ? cl : 0;
        var body = new MemoryStream();
        body.Write(all, end + 4, all.Length - end - 4);
        while (body.Length < length)
        {
            var n = await s.ReadAsync(chunk, 0, chunk.Length);
            if (n <= 0) break;
            body.Write(chunk, 0, n);
        }
        req.Body = body.ToArray();
        return req;
    }

    static int IndexOfHeadEnd(MemoryStream m)
    {
        var b = m.GetBuffer();
        for (var i = 0; i + 3 < m.Length; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    // ── routes ───────────────────────────────────────────────────────────────

    static bool SignedIn(Request r) { lock (Gate) return Sessions.Contains(r.Cookie(SessionCookie)); }

    static async Task<Response> Route(Request r)
    {
        var path = r.Path;
        if (path == "/health") return Response.Json(200, new { version = Version, uptime_seconds = (long)(DateTime.UtcNow - Started).TotalSeconds });
        if (path == "/" || path == "/ui") return Response.Redirect("/ui/");
        if (path == "/ui/login" && r.Method == "POST") return Login(r);
        if (path == "/ui/about") return Response.Html(200, Page("About this agent", $"<p>The bratania-agent stand-in v{Version}. This page is on another host than the agent's UI.</p>"));
        if (path == "/ui/cloud/verify") return Verify(r);
        if (!SignedIn(r))
            return path.StartsWith("/ui/api/") ? Response.Json(401, new { error = "sign in first" }) : Response.Html(200, SignInPage(""));
        if (path == "/ui/" || path == "/ui/index.html") return Response.Html(200, ChatPage(r));
        if (path == "/ui/logout") { lock (Gate) Sessions.Remove(r.Cookie(SessionCookie)); return Response.Redirect("/ui/"); }
        if (path.StartsWith("/ui/api/chats")) return Chats(r, path.Substring("/ui/api/chats".Length).Trim('/'));
        if (path == "/ui/api/session-files" && r.Q("action") == "download") return SessionFile(r.Q("chat"));
        if (path.StartsWith("/ui/api/browser-bridge/")) return await Bridge(r, path.Substring("/ui/api/browser-bridge/".Length));
        if (path.StartsWith("/ui/api/cloud/")) return Cloud(r, path.Substring("/ui/api/cloud/".Length));
        if (path == "/ui/api/browser-connection") return BrowserConnection(r);
        return Response.Json(404, new { error = "no such endpoint: " + path });
    }

    /// <summary>Form posts (the sign-in page) get a redirect or the page again; JSON posts get JSON.</summary>
    static Response Login(Request r)
    {
        var json = r.Header("Content-Type").StartsWith("application/json");
        var user = json ? r.J("username") : r.Form("username");
        var password = json ? r.J("password") : r.Form("password");
        var config = Config();
        if (user != Str(config, "webui_user") || password != Str(config, "webui_password") || password.Length == 0)
            return json ? Response.Json(401, new { error = "wrong username or password" }) : Response.Html(401, SignInPage("Wrong username or password."));
        var token = Token(24);
        lock (Gate) Sessions.Add(token);
        var resp = json ? Response.Json(200, new { ok = true, user }) : Response.Redirect("/ui/");
        resp.Headers.Add($"Set-Cookie: {SessionCookie}={token}; Path=/; HttpOnly; SameSite=Lax");
        return resp;
    }

    static string Page(string title, string body) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + title + "</title><style>body{font-family:system-ui,sans-serif;margin:0;color:#223}" +
        "header{padding:10px 16px;background:#234;color:#fff}main{display:flex}nav{width:220px;padding:12px;border-right:1px solid #ddd}" +
        "#chatBody{flex:1;padding:12px;min-height:300px}.msg{padding:6px 0;border-bottom:1px solid #eee}form{margin:8px 0}" +
        "@media (prefers-color-scheme:dark){body{background:#1b1d22;color:#dde}a{color:#8bf}nav{border-color:#445}}</style></head><body><header>" +
        title + "</header>" + body + "</body></html>";

    static string SignInPage(string error) => Page("Sign in to the agent",
        "<form method=\"post\" action=\"/ui/login\" style=\"padding:16px\"><p style=\"color:#a33\">" + WebUtility.HtmlEncode(error) + "</p>" +
        "<p><input name=\"username\" placeholder=\"Username\"></p><p><input name=\"password\" type=\"password\" placeholder=\"Password\"></p>" +
        "<button>Sign in</button></form>");

    static string ChatPage(Request r)
    {
        var other = r.Header("Host").StartsWith("localhost") ? r.Header("Host").Replace("localhost", "127.0.0.1") : "localhost" + (r.Header("Host").Contains(':') ? r.Header("Host").Substring(r.Header("Host").IndexOf(':')) : "");
        var name = Str(Config(), "agent_name") is { Length: > 0 } n ? n : "Agent";
        return Page(WebUtility.HtmlEncode(name) + " — stand-in agent (no AI engine)",
            "<main><nav><button id=\"new\">New conversation</button><div id=\"list\"></div><hr>" +
            "<form id=\"job\">Browser job: <input id=\"jobPath\" value=\"/sessions\" size=\"12\"><button>Queue</button></form>" +
            $"<p><a href=\"{r.Scheme}://{other}/ui/about\">About (another host)</a> · <a href=\"/ui/logout\">Sign out</a></p></nav>" +
            "<div id=\"chatBody\"></div></main><script>\n" +
            "const api=(p,o)=>fetch('/ui/api/'+p,o).then(r=>r.json());const post=(p,b)=>api(p,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b)});\n" +
            "const esc=s=>String(s).replace(/[&<>]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;'}[c]));\n" +
            "async function list(){const l=await api('chats');document.getElementById('list').innerHTML=l.map(c=>`<p><a href=\"#/chat/${c.id}\">${esc(c.title)}</a></p>`).join('');}\n" +
            "async function show(){const m=location.hash.match(/^#\\/chat\\/(.+)$/);const b=document.getElementById('chatBody');if(!m){b.innerHTML='<p>Pick or start a conversation.</p>';return;}\n" +
            " const c=await api('chats/'+m[1]);b.innerHTML=(c.messages||[]).map(x=>`<div class=msg>${esc(x.text)}</div>`).join('')+\n" +
            " `<form id=say><input id=text size=60><button>Send</button> <a download href=\"/ui/api/session-files?action=download&chat=${m[1]}\">Download</a></form>`;\n" +
            " document.getElementById('say').onsubmit=async e=>{e.preventDefault();await post('chats/'+m[1]+'/messages',{text:document.getElementById('text').value});show();};}\n" +
            "document.getElementById('new').onclick=async()=>{const c=await post('chats',{title:'Conversation '+new Date().toLocaleTimeString()});await list();location.hash='#/chat/'+c.id;};\n" +
            "document.getElementById('job').onsubmit=async e=>{e.preventDefault();const j=await post('browser-bridge/enqueue',{method:'GET',path:document.getElementById('jobPath').value});\n" +
            " document.getElementById('chatBody').innerHTML='<p>Job '+j.id+' queued…</p>';const r=await api('browser-bridge/result?wait=30&id='+j.id);document.getElementById('chatBody').innerHTML='<pre>'+esc(JSON.stringify(r,null,1))+'</pre>';};\n" +
            "addEventListener('hashchange',show);list();show();\n</script>");
    }

    // ── conversations ────────────────────────────────────────────────────────

    static string ChatFile(string id) => Path.Combine(Data, "chats", id + ".json");

    static Response Chats(Request r, string rest)
    {
        Directory.CreateDirectory(Path.Combine(Data, "chats"));
        var parts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 && r.Method == "GET")
            return Response.Raw(200, "[" + string.Join(",", Directory.GetFiles(Path.Combine(Data, "chats"), "*.json")
                .OrderBy(File.GetCreationTimeUtc).Select(f => { using var d = JsonDocument.Parse(File.ReadAllText(f)); return JsonSerializer.Serialize(new { id = Path.GetFileNameWithoutExtension(f), title = d.RootElement.GetProperty("title").GetString() }); })) + "]");
        if (parts.Length == 0 && r.Method == "POST")
        {
            var id = Token(6);
            File.WriteAllText(ChatFile(id), JsonSerializer.Serialize(new { title = r.J("title") is { Length: > 0 } t ? t : "Conversation", messages = Array.Empty<object>() }));
            return Response.Json(200, new { id });
        }
        if (parts[0].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || parts[0].Contains("..") || !File.Exists(ChatFile(parts[0])))
            return Response.Json(404, new { error = "no such conversation" });
        if (parts.Length == 1) return Response.Raw(200, File.ReadAllText(ChatFile(parts[0])));
        if (parts[1] != "messages" || r.Method != "POST") return Response.Json(405, new { error = "POST a message" });
        lock (Gate)
        {
            using var d = JsonDocument.Parse(File.ReadAllText(ChatFile(parts[0])));
            var messages = d.RootElement.GetProperty("messages").EnumerateArray().Select(m => (object)m.Clone()).ToList();
            messages.Add(new { role = "user", text = r.J("text"), at = DateTime.UtcNow });
            File.WriteAllText(ChatFile(parts[0]), JsonSerializer.Serialize(new { title = d.RootElement.GetProperty("title").GetString(), messages }));
        }
        return Response.Json(200, new { ok = true });
    }

    static Response SessionFile(string id)
    {
        if (id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(ChatFile(id)))
            return Response.Json(404, new { error = "no such conversation" });
        using var d = JsonDocument.Parse(File.ReadAllText(ChatFile(id)));
        var text = "# " + d.RootElement.GetProperty("title").GetString() + "\n\n" + string.Join("\n\n",
            d.RootElement.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("text").GetString())) + "\n";
        return new Response { Type = "text/markdown; charset=utf-8", Body = Encoding.UTF8.GetBytes(text), Headers = { $"Content-Disposition: attachment; filename=\"{id}.md\"" } };
    }

    // ── browser bridge ───────────────────────────────────────────────────────

    /// <summary>Past its deadline without an ack, a job is withdrawn: the agent does it itself.</summary>
    static bool Expired(Job j)
    {
        if ((j.State == "queued" || j.State == "sent") && DateTime.UtcNow > j.Deadline) j.State = "withdrawn";
        return j.State == "withdrawn";
    }

    static async Task<Response> Bridge(Request r, string action)
    {
        switch (action)
        {
            case "poll":
                if (r.Header("X-Bratania-Bridge-Ack").Length == 0) return Response.Json(403, new { error = "X-Bratania-Bridge-Ack required" });
                TaskCompletionSource<Job?> wait;
                lock (Gate)
                {
                    while (Queued.Count > 0)
                    {
                        var j = Queued.Dequeue();
                        if (!Expired(j)) { j.State = "sent"; return JobAnswer(j); }
                    }
                    Polls.Add(wait = new TaskCompletionSource<Job?>());
                }
                var job = await Task.WhenAny(wait.Task, Task.Delay(PollHold)) == wait.Task ? wait.Task.Result : null;
                lock (Gate) if (!Polls.Remove(wait) && job == null && wait.Task.IsCompleted) job = wait.Task.Result;
                return job == null ? new Response { Status = 204 } : JobAnswer(job);
            case "ack":
            case "reply":
                lock (Gate)
                {
                    if (!Jobs.TryGetValue(r.J("id"), out var j) || Expired(j)) return Response.Json(200, new { ok = false, error = "withdrawn" });
                    if (action == "ack")
                    {
                        if (j.State != "sent") return Response.Json(200, new { ok = false, error = "already claimed" });
                        j.State = "claimed";
                        return Response.Json(200, new { ok = true });
                    }
                    if (j.State != "claimed") return Response.Json(200, new { ok = false, error = "not claimed" });
                    var o = r.Json();
                    j.Status = o.TryGetProperty("status", out var st) && st.TryGetInt32(out var sv) ? sv : 0;
                    j.Reply = o.TryGetProperty("body", out var b) ? b.GetRawText() : "null";
                    j.State = "done";
                    return Response.Json(200, new { ok = true });
                }
            case "enqueue":
                var e = r.Json();
                var job2 = new Job
                {
                    Id = Token(8),
                    Method = r.J("method") is { Length: > 0 } m ? m : "GET",
                    Path = r.J("path") is { Length: > 0 } p ? p : "/",
                    Headers = e.TryGetProperty("headers", out var h) ? h.GetRawText() : "{}",
                    Body = e.TryGetProperty("body", out var bd) ? bd.GetRawText() : "null",
                    Deadline = DateTime.UtcNow + AckWithin,
                };
                lock (Gate)
                {
                    Jobs[job2.Id] = job2;
                    var poll = Polls.FirstOrDefault();
                    if (poll != null) { Polls.Remove(poll); job2.State = "sent"; poll.SetResult(job2); }
                    else Queued.Enqueue(job2);
                }
                return Response.Json(200, new { id = job2.Id });
            case "result":
                var until = DateTime.UtcNow.AddSeconds(int.TryParse(r.Q("wait"), out var w) ? Math.Min(w, 60) : 0);
                while (true)
                {
                    lock (Gate)
                    {
                        if (!Jobs.TryGetValue(r.Q("id"), out var j)) return Response.Json(404, new { error = "no such job" });
                        if (j.State == "done" || Expired(j) || DateTime.UtcNow >= until)
                            return Response.Raw(200, $"{{\"id\":{JsonSerializer.Serialize(j.Id)},\"state\":\"{j.State}\",\"status\":{j.Status},\"body\":{j.Reply}}}");
                    }
                    await Task.Delay(200);
                }
        }
        return Response.Json(404, new { error = "no such bridge endpoint" });
    }

    static Response JobAnswer(Job j) => Response.Raw(200,
        $"{{\"id\":{JsonSerializer.Serialize(j.Id)},\"method\":{JsonSerializer.Serialize(j.Method)},\"path\":{JsonSerializer.Serialize(j.Path)},\"headers\":{j.Headers},\"body\":{j.Body}}}");

    // ── cloud link ───────────────────────────────────────────────────────────

    static string CloudPath => Path.Combine(Data, "cloud.json");

    static Response Cloud(Request r, string action)
    {
        var cloud = ReadObject(CloudPath);
        var linked = Str(cloud, "linked") == "true";
        lock (Gate)
        {
            if (_pending != null && (string)_pending["status"]! == "pending" && DateTime.UtcNow > (DateTime)_pending["expires"]!)
            { _pending["status"] = "expired"; _pending["error"] = "The code was not approved within 10 minutes."; }
            switch (action)
            {
                case "link/start" when r.Method == "POST":
                    var code = Token(3).ToUpperInvariant();
                    _pending = new Dictionary<string, object?> { ["code"] = code, ["status"] = "pending", ["error"] = null, ["expires"] = DateTime.UtcNow.AddMinutes(10),
                        ["verify_url"] = r.Base + "/ui/cloud/verify?code=" + code };
                    return Response.Json(200, new { pending = PendingView() });
                case "status":
                    return Response.Json(200, new { linked, cloud_engine = linked && (Str(cloud, "use_cloud_engine") == "true" || Str(Config(), "provider").Length == 0),
                        model = Str(cloud, "model"), pending = _pending == null ? null : PendingView() });
                case "use-engine" when r.Method == "POST":
                    if (!linked) return Response.Json(409, new { error = "The agent is not linked to Bratania Cloud." });
                    File.WriteAllText(CloudPath, JsonSerializer.Serialize(new { linked = true, use_cloud_engine = true, model = "cloud-auto" }));
                    return Response.Json(200, new { model = "cloud-auto" });
            }
        }
        return Response.Json(404, new { error = "no such cloud endpoint" });
    }

    static Dictionary<string, object?> PendingView() => _pending!.Where(kv => kv.Key != "expires").ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>The cloud's verify page: shows the code and records the person's decision.</summary>
    static Response Verify(Request r)
    {
        var code = r.Method == "POST" ? r.Form("code") : r.Q("code");
        lock (Gate)
        {
            if (_pending == null || (string)_pending["code"]! != code)
                return Response.Html(404, Page("Bratania Cloud", "<p style=\"padding:16px\">No link request waits for this code.</p>"));
            if (r.Method == "POST" && (string)_pending["status"]! == "pending")
            {
                var approve = r.Form("decision") == "approve";
                _pending["status"] = approve ? "approved" : "denied";
                if (!approve) _pending["error"] = "The request was denied on the verify page.";
                else File.WriteAllText(CloudPath, JsonSerializer.Serialize(new { linked = true, use_cloud_engine = Str(Config(), "provider").Length == 0, model = "cloud-auto" }));
            }
            var status = (string)_pending["status"]!;
            return Response.Html(200, Page("Bratania Cloud — link this agent", "<div style=\"padding:16px\"><p>Code: <b>" + code + "</b></p>" + (status == "pending"
                ? "<form method=\"post\"><input type=\"hidden\" name=\"code\" value=\"" + code + "\"><button name=\"decision\" value=\"approve\">Approve</button> <button name=\"decision\" value=\"deny\">Deny</button></form>"
                : "<p>Status: " + status + "</p>") + "</div>"));
        }
    }

    // ── browser connection ───────────────────────────────────────────────────

    /// <summary>Records the app's browser-connection actions (pause, resume…) in browser-connection.log.</summary>
    static Response BrowserConnection(Request r)
    {
        var log = Path.Combine(Data, "browser-connection.log");
        var lines = File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
        if (r.Method == "POST")
        {
            var action = r.J("action");
            if (action.Length == 0) return Response.Json(400, new { error = "action required" });
            var line = DateTime.UtcNow.ToString("o") + " " + action;
            lock (Gate) File.AppendAllText(log, line + "\n");
            lines.Add(line);
        }
        var actions = lines.Select(l => l.Split(new[] { ' ' }, 2)).Select(p => new { at = p[0], action = p.Length > 1 ? p[1] : "" }).ToList();
        return Response.Json(200, new { ok = true, state = actions.LastOrDefault()?.action ?? "", actions = actions.Skip(Math.Max(0, actions.Count - 50)) });
    }
}
