using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace EvviRio;

/// <summary>
/// One Bratania agent. The desktop app can keep several and switch between them; each field
/// stays optional on disk so the file is readable before anything is filled in.
/// </summary>
public sealed class AgentEntry : IEquatable<AgentEntry>
{
    [System.Text.Json.Serialization.JsonPropertyName("label")] public string Label { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("url")] public string Url { get; set; } = "";

    /// <summary>
    /// SHA-256 of the leaf TLS certificate, as the server sent it the first time we reached it.
    /// Later reaches to the same host are checked against this.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("certSHA256")] public string? CertSha256 { get; set; }

    /// <summary>Where this agent's HTTP interface lives: the UI URL minus any <c>/ui</c> segment
    /// and everything after it, without leading or trailing slashes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ApiBase
    {
        get
        {
            var u = Url;
            var i = UiPathAt(u);
            if (i >= 0) u = u.Substring(0, i);
            return u.Trim('/');
        }
    }

    /// <summary>Where the <c>/ui</c> segment starts, looked for after the scheme's "://" so a
    /// host whose name begins with "ui" is not taken for it; -1 when there is none.</summary>
    static int UiPathAt(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        return url.IndexOf("/ui", scheme < 0 ? 0 : scheme + 3, StringComparison.Ordinal);
    }

    /// <summary>The host, for the certificate pin's key and the browser's own host match.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Host => Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : "";

    /// <summary>
    /// The one definition of "what a typed or pasted URL field becomes": scheme if it has none,
    /// the path the agent serves the UI at if it has none of those either, and a label of its
    /// own host unless one is given.
    /// </summary>
    public static AgentEntry Normalize(string raw, string? label = null)
    {
        var url = (raw ?? "").Trim();
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        if (UiPathAt(url) < 0) url = url.Trim('/') + "/ui/";
        // When the URL cannot be parsed, the whole string is used as the label instead of a host.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
        return new AgentEntry { Label = string.IsNullOrEmpty(label) ? host : label, Url = url };
    }

    /// <summary>
    /// Equality covers the label, URL and pin, so renaming or re-pinning an entry makes it a
    /// different value.
    /// </summary>
    public bool Equals(AgentEntry? other) => other != null && Label == other.Label && Url == other.Url && CertSha256 == other.CertSha256;
    public override bool Equals(object? o) => Equals(o as AgentEntry);
    public override int GetHashCode() => HashCode.Combine(Label, Url, CertSha256);
}

/// <summary>
/// Stored in %AppData%\Vigox Agent\settings.json.
/// </summary>
public static class Settings
{
    sealed class Store
    {
        public List<AgentEntry>? agents { get; set; }
        /// <summary>
        /// Consulted only while agents is empty. Once the agents list is saved, this field is never
        /// read again.
        /// </summary>
        public string? agentURL { get; set; }   // the pre-multi-agent field; read once, then migrated
        public int? activeAgent { get; set; }
        public bool? localAgentAutostart { get; set; }
        /// <summary>The control surface's port.</summary>
        public int? controlPort { get; set; }
        /// <summary>Whether the agent browser pane has been set up at least once.</summary>
        public bool? browserPaneOpenedBefore { get; set; }
        /// <summary>The saved width of the browser layout.</summary>
        public double? browserLayoutWidth { get; set; }
        public double? browserZoom { get; set; }
        public int? splitterDistance { get; set; }
        public string? updateBase { get; set; }
        /// <summary>Set when the person renames the built-in local-agent entry. Persisted here
        /// rather than on <see cref="AgentEntry"/> so a rewrite of the agents list cannot lose it.</summary>
        public string? localAgentAlias { get; set; }
        /// <summary>How large the agent instructions and the chat are, as a fraction: 1 is the
        /// default size.</summary>
        public double? agentZoom { get; set; }
        /// <summary>Whether the agent's cursor is drawn while it controls the screen.</summary>
        public bool? showAgentCursor { get; set; }
        /// <summary>The look of the app, one of "light", "dark" or "system".</summary>
        public string? appearanceMode { get; set; }
        /// <summary>Whether the install-Chrome offer has already been made.</summary>
        public bool? chromeOfferShown { get; set; }

        /// <summary>Certificates the person imported for the network they are on.</summary>
        public List<BrowserCertificate>? browserCertificates { get; set; }
        public int? maxAgentTabs { get; set; }
        public string? bridgeClientID { get; set; }
    }

    /// <summary>
    /// Guards the lazy load and every write to the file. Mutations of the Store's fields themselves
    /// happen outside this lock.
    /// </summary>
    static readonly object Gate = new();
    public static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bratania Agent");
    /// <summary>Where a machine's agent keeps its database and workspace, as opposed to the
    /// per-person <see cref="SettingsDir"/>.</summary>
    public static readonly string LocalDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratania Agent");

    static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");
    static Store? _s;
    /// <summary>Set when settings.json is there but cannot be read: the next Save keeps it aside.</summary>
    static bool _unreadable;

    static Store S
    {
        get
        {
            lock (Gate)
            {
                // The file is read once per process; any edits made to it on disk afterwards are
                // ignored until restart.
                if (_s != null) return _s;
                try
                {
                    if (File.Exists(SettingsPath))
                        _s = JsonSerializer.Deserialize<Store>(File.ReadAllText(SettingsPath));
                }
                catch { _unreadable = true; }
                // An unreadable or corrupt file leaves defaults in place, and the next Save first
                // copies it to settings.json.unreadable, so its agents, pins and preferences are kept.
                return _s ?? (_s = new Store());
            }
        }
    }

    static void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                var tmp = SettingsPath + ".tmp";
                // Writing to a temporary file and then moving it over the original means a crash
                // mid-write never leaves a half-written settings.json. Any failure is swallowed
                // and that change is lost.
                File.WriteAllText(tmp, JsonSerializer.Serialize(S, new JsonSerializerOptions { WriteIndented = true }));
                if (_unreadable && File.Exists(SettingsPath)) File.Copy(SettingsPath, SettingsPath + ".unreadable", true);
                _unreadable = false;
                File.Move(tmp, SettingsPath, true);
            }
            catch { }
        }
    }

    // ---- Agents ----

    /// <summary>Every agent, with a one-time migration from the old single agentURL field.</summary>
    public static List<AgentEntry> Agents
    {
        get
        {
            var list = S.agents;
            // Returns a copy of the list, but the entries are shared objects, so changing an entry
            // changes it in the store until Save is called.
            if (list != null && list.Count > 0) return new List<AgentEntry>(S.agents!);
            if (!string.IsNullOrEmpty(S.agentURL))
                return new List<AgentEntry> { AgentEntry.Normalize(S.agentURL) };
            return new List<AgentEntry>();
        }
        set
        {
            // A null value clears the stored list. AgentsChanged fires even if the save fails.
            S.agents = new List<AgentEntry>(value ?? new List<AgentEntry>());
            Save();
            AgentsChanged?.Invoke();
        }
    }

    /// <summary>Raised whenever the agents list is saved.</summary>
    public static event Action? AgentsChanged;

    /// <summary>
    /// Renames one agent. The label is where the person writes what the agent is for; the URL
    /// stays what it was.
    /// </summary>
    public static void Rename(int index, string name)
    {
        var list = Agents;
        if (index < 0 || index >= list.Count) return;
        var alias = (name ?? "").Trim();
        // The alias is capped at 60 characters. An empty name falls back to the default local
        // label or to the host.
        if (alias.Length > 60) alias = alias.Substring(0, 60);
        var isLocal = LocalAgent.IsLocal(list[index]);
        list[index].Label = alias.Length > 0 ? alias : (isLocal ? "Local agent (this PC)" : list[index].Host);
        // The built-in entry's name is also persisted in its own field, so a rewrite of the
        // agents list does not erase it.
        if (isLocal) S.localAgentAlias = alias.Length > 0 ? alias : null;
        Agents = list;
    }

    /// <summary>The name the person gave this machine's own agent, if they gave one.</summary>
    public static string? LocalAgentAlias => S.localAgentAlias;

    /// <summary>The picker's selection: which of the stored agents the UI talks to.</summary>
    public static int ActiveAgent
    {
        // With no agents this evaluates to Max(0, Min(-1, n)), which is 0, so callers must check
        // Count before indexing.
        get => Math.Max(0, Math.Min(Agents.Count - 1, S.activeAgent ?? 0));
        set { S.activeAgent = value; Save(); }
    }

    public static bool HasAgents => Agents.Count > 0;

    /// <summary>The certificate fingerprint already pinned for this host, if any agent on it has one.</summary>
    public static string? PinnedFingerprint(string host)
        => Agents.FirstOrDefault(a => a.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && a.CertSha256 != null)?.CertSha256;

    /// <summary>Pins a fingerprint onto every stored entry for this host.</summary>
    public static void Pin(string host, string fingerprint)
    {
        var list = Agents;
        var changed = false;
        // Host matching ignores case, so every entry on the same host shares one pin.
        foreach (var a in list.Where(a => a.Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
        { a.CertSha256 = fingerprint; changed = true; }
        if (changed) Agents = list;
    }

    /// <summary>
    /// Re-points the entry at <paramref name="index"/> to a new URL. The pinned certificate is
    /// dropped when the host changes.
    /// </summary>
    public static void ReplaceUrl(int index, string url)
    {
        var list = Agents;
        if (index < 0 || index >= list.Count) return;
        var old = list[index].Host;
        list[index].Url = url;
        // A URL that cannot be parsed gives an empty host, which never matches a real old host, so
        // the pin is dropped.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
        if (!host.Equals(old, StringComparison.OrdinalIgnoreCase)) list[index].CertSha256 = null;
        Agents = list;
    }

    /// <summary>The entry currently being shown. Never null: with no agents stored it is an
    /// empty "No agent" entry.</summary>
    public static AgentEntry Current
    {
        get { var l = Agents; return l.Count == 0 ? new AgentEntry { Label = "No agent" } : l[Math.Max(0, Math.Min(l.Count - 1, ActiveAgent))]; }
    }

    /// <summary>
    /// Whether the app's own check restarts the local service when it finds it down. On by
    /// default.
    /// </summary>
    public static bool LocalAgentAutostart
    {
        get => S.localAgentAutostart ?? true;
        set { S.localAgentAutostart = value; Save(); }
    }

    public static string AgentUrl => Current.Url;

    /// <summary>Base URL of the current agent's HTTP interface, no trailing slash, no UI path.</summary>
    public static string AgentApiBase => Current.ApiBase;

    /// <summary>Port the control surface listens on; 18777 unless one is stored.</summary>
    public static ushort ControlPort
    {
        get
        {
            var v = S.controlPort ?? 0;
            // A stored 0, a negative number or a missing value means 18777. Values above 65535
            // wrap around when cast to ushort.
            return (ushort)(v > 0 ? v : 18777);
        }
        set { S.controlPort = value; Save(); }
    }

    public static bool BrowserPaneOpenedBefore
    {
        get => S.browserPaneOpenedBefore ?? false;
        set { S.browserPaneOpenedBefore = value; Save(); }
    }

    /// <summary>Records once whether the pane counts as used before: a saved split or a stored agent says it does.</summary>
    public static void SeedBrowserPaneDefaults()
    {
        // The pane counts as opened before if a splitter position was saved or any agent exists.
        // This is decided only once, while the flag is still null.
        var usedBefore = S.splitterDistance != null || HasAgents;
        if (S.browserPaneOpenedBefore == null)
        {
            S.browserPaneOpenedBefore = usedBefore;
            Save();
        }
    }

    public static double BrowserLayoutWidth
    {
        // Widths under 600, and a missing value, give 1280.
        get => S.browserLayoutWidth is double w && w >= 600 ? w : 1280;
        set { S.browserLayoutWidth = value; Save(); }
    }

    public static double BrowserZoom
    {
        // 0 here means no saved zoom.
        get => S.browserZoom ?? 0;
        set { S.browserZoom = value; Save(); }
    }

    public static double AgentZoom
    {
        // A stored value outside the range 0.3 to 3 falls back to 1.
        get => S.agentZoom is double z && z >= 0.3 && z <= 3 ? z : 1;
        set { S.agentZoom = value; Save(); }
    }

    /// <summary>
    /// The next stop in <paramref name="steps"/> past <paramref name="z"/> in the given direction,
    /// clamped at both ends. One place decides how these zooms move, so the browser pane and the
    /// chat can never drift onto steps of their own.
    /// </summary>
    public static double NextZoom(double z, int direction, double[]? steps = null)
    {
        steps ??= ZoomSteps;
        // The 0.001 margin keeps a float like 0.8999 from counting as a separate stop from 0.90.
        // Past either end the result stays on the last stop or the first one. For example,
        // NextZoom(1.0, +1) returns 1.10.
        return direction > 0
            ? (steps.FirstOrDefault(s => s > z + 0.001, steps[steps.Length - 1]))
            : (steps.LastOrDefault(s => s < z - 0.001, steps[0]));
    }

    /// <summary>The look the person chose: "light", "dark" or "system".</summary>
    public static string AppearanceMode
    {
        get => S.appearanceMode ?? "light";
        set { S.appearanceMode = value; Save(); }
    }

    /// <summary>
    /// Whether the agent's cursor is drawn while the agent controls this PC. On by default.
    /// </summary>
    public static bool ShowAgentCursor
    {
        get => S.showAgentCursor ?? true;
        set { S.showAgentCursor = value; Save(); }
    }

    /// <summary>
    /// The client id this machine presents. Created once and kept.
    /// </summary>
    public static string BridgeClientId
    {
        get
        {
            if (!string.IsNullOrEmpty(S.bridgeClientID)) return S.bridgeClientID;
            // Generated on first read and saved at once, so the same id persists across runs.
            S.bridgeClientID = MakeBridgeClientId(Environment.MachineName);
            Save();
            return S.bridgeClientID;
        }
    }

    /// <summary>"win-", up to 24 ASCII letters, digits or dashes of the machine name, and eight
    /// random hex digits.</summary>
    public static string MakeBridgeClientId(string machineName)
    {
        // Lower-cased first, then only ASCII letters, digits and dashes are kept, at most 24 of
        // them. For example, "Büro-PC" becomes "bro-pc".
        var host = new string((machineName ?? "").ToLowerInvariant().Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-')).Take(24).ToArray());
        return "win-" + (host.Length == 0 ? "unnamed" : host) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// The most tabs the agent may have open, between 3 and 50; 10 unless set.
    /// </summary>
    public static int MaxAgentTabs
    {
        // A stored 0 or missing value means 10. Anything else is clamped to the range 3 to 50.
        get => Math.Clamp(S.maxAgentTabs is int n && n != 0 ? n : TabLimit.DefaultLimit, TabLimit.Min, TabLimit.Max);
        set { S.maxAgentTabs = Math.Clamp(value, TabLimit.Min, TabLimit.Max); Save(); TabLimit.RaiseChanged(); }
    }

    /// <summary>
    /// Certificates the person imported for the network this machine is on. An entry that is
    /// not a well-formed certificate is left out.
    /// </summary>
    public static List<BrowserCertificate> BrowserCertificates
    {
        // Malformed entries are filtered out on read but stay in the file until the list is set
        // again.
        get => (S.browserCertificates ?? new List<BrowserCertificate>()).Where(c => c != null && c.IsWellFormed).ToList();
        set { S.browserCertificates = value; Save(); }
    }

    /// <summary>Whether the one-time offer to install Chrome has been made on this PC yet.</summary>
    public static bool ChromeOfferShown
    {
        get => S.chromeOfferShown ?? false;
        set { S.chromeOfferShown = value; Save(); }
    }

    /// <summary>Where the browser/chat divider was when the person last left it, null until
    /// they move it.</summary>
    public static int? SplitterDistance
    {
        get => S.splitterDistance;
        set { S.splitterDistance = value; Save(); }
    }

    // ---- Updates ----
    /// <summary>Where new releases are published. A value in settings.json overrides the
    /// default.</summary>
    public static string UpdateBase
    {
        // Trailing slashes are removed so callers can append "/path" without doubling the slash.
        get => !string.IsNullOrWhiteSpace(S.updateBase)
            ? S.updateBase!.TrimEnd('/')
            : "https://updates.example/binary-win";
        set { S.updateBase = value; Save(); }
    }

    /// <summary>
    /// The app's zoom levels, shared by the browser pane and the chat so both land on the same
    /// 90% and 110%.
    /// </summary>
    public static readonly double[] ZoomSteps = { 0.5, 0.67, 0.75, 0.80, 0.90, 1.0, 1.10, 1.25, 1.50, 1.75, 2.0 };

    /// <summary>
    /// The installed version, taken from the assembly's own metadata instead of a constant
    /// someone has to remember to bump.
    /// </summary>
    public static readonly string AppVersion = ReadVersion();

    static string ReadVersion()
    {
        var a = System.Reflection.Assembly.GetExecutingAssembly();
        // A "+suffix" is dropped only when it is not at position 0. With no informational version,
        // Major.Minor.Build is used.
        if (a.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion is { Length: > 0 } v)
        {
            var plus = v.IndexOf('+');   // drop any source-revision suffix
            return plus > 0 ? v.Substring(0, plus) : v;
        }
        var n = a.GetName().Version;
        return n != null ? $"{n.Major}.{n.Minor}.{n.Build}" : "dev";
    }
}
