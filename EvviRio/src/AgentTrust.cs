using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvviRio;

/// <summary>
/// Certificate trust for the agent's https (port 7800). The agent runs its own CA, so
/// there is no chain to validate — system validation is the opt-in trust store below.
/// Trusting a host means pinning it: on first contact EvviRio shows the fingerprint,
/// the Subject and the expiry, the user verifies that out of band (the console)
/// and clicks Trust. After that the pin is what EvviRio trusts for the host, and a
/// **different** certificate on the same host is refused — the same rule
/// SSH applies, because a silent change is indistinguishable from a takeover. Trusting
/// is per host; nothing is imported into the Windows store, so another host's
/// certificate stays untrusted.
///
/// Loopback is never pinned: it is checked against the certificate file of the agent
/// on this machine.
/// </summary>
public sealed class AgentTrust {
    public static readonly AgentTrust Shared = new();

    /// <summary>
    /// Keyed by host ignoring case, so one pending certificate per host, the latest one seen.
    /// </summary>
    private readonly Dictionary<string, Presented> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    private AgentTrust() { }

    public enum Verdict { Trusted, NeedsApproval, Changed }

    public sealed record Presented(string Host, string Fingerprint, string Subject,
                                   string NotAfter);

    /// <summary>
    /// Judge a certificate handshake.
    /// Trusted       → complete it. Loopback, or the host is pinned at this fingerprint.
    /// NeedsApproval → refuse, but remember it (<see cref="PeekPending"/>) so the
    ///                 console's "Trust" button can pin the host.
    /// Changed       → refuse: the host is pinned at a different certificate (or the
    ///                 loopback agent serves another one); <paramref name="previous"/>
    ///                 holds the expected fingerprint.
    /// </summary>
    public Verdict Evaluate(string host, byte[] der, out Presented presented, out string? previous) {
        presented = Describe(host, der);
        previous = null;
        string fp = presented.Fingerprint;

        // Loopback is never pinned: it is the local trust boundary. When the agent on
        // this machine serves a certificate, the handshake has to present that one.
        if (IsLoopback(host)) {
            string? local = LocalAgentFingerprint();
            // A missing or unreadable local certificate file also yields Trusted, so loopback then
            // passes whatever certificate it is shown; only a readable file that differs gives
            // Changed.
            if (local is null || local == fp) return Verdict.Trusted;
            previous = local;
            return Verdict.Changed;
        }

        string? pinned = Settings.PinnedFingerprint(host);
        if (pinned != null) {
            if (pinned == fp) return Verdict.Trusted;
            previous = pinned;
            // The new certificate is remembered even on a pinned host, so PeekPending can return
            // it and Approve would overwrite the old pin.
            Remember(presented);
            return Verdict.Changed;   // pinned host, different certificate: refuse
        }
        Remember(presented);
        return Verdict.NeedsApproval;
    }

    /// <summary>True only when <see cref="Evaluate"/> says Trusted.</summary>
    public bool IsTrusted(string host, byte[] der)
        => Evaluate(host, der, out _, out _) == Verdict.Trusted;

    private void Remember(Presented p) { lock (_gate) _pending[p.Host] = p; }

    public Presented? PeekPending(string host) {
        if (string.IsNullOrEmpty(host)) return null;
        // Looking up does not remove the entry; only Approve clears it, and a later Remember for
        // the same host replaces it.
        lock (_gate) return _pending.TryGetValue(host, out var p) ? p : null;
    }

    /// <summary>The user verified the certificate (it matches the agent's console).
    /// Pin it: every later call to this host has to present this certificate —
    /// otherwise it is refused.</summary>
    public void Approve(Presented p) {
        // The pin is written before the pending entry is dropped, so a handshake racing with
        // approval already sees the pin.
        Settings.Pin(p.Host, p.Fingerprint);
        lock (_gate) _pending.Remove(p.Host);
        ControlServer.LogLine($"[trust] {p.Host} pinned to {p.Fingerprint}");
    }

    /// <summary>An HttpClient whose certificate validation goes through
    /// <see cref="CheckCertificate"/>.</summary>
    public static HttpClient NewClient(TimeSpan timeout, bool useCookies = true) =>
        new(new HttpClientHandler {
            UseCookies = useCookies,
            ServerCertificateCustomValidationCallback = CheckCertificate
        }) { Timeout = timeout };

    /// <summary>The validation callback for the agent's HttpClients. A certificate
    /// with a valid chain passes unless its host is pinned; otherwise the host and certificate
    /// are judged by <see cref="Shared"/> (loopback agent or pinned fingerprint).</summary>
    public static bool CheckCertificate(HttpRequestMessage req, X509Certificate2? cert,
                                        X509Chain? chain, SslPolicyErrors errors) {
        // With no request URI the host is empty: it is not loopback and has no pin, so the
        // certificate ends up pending under the empty key, which PeekPending refuses to look up.
        string host = req?.RequestUri?.Host ?? "";

        // A chain the platform accepts passes only on a host with no pin: a pinned host has to
        // present its pinned certificate, publicly valid or not.
        if (errors == SslPolicyErrors.None && Settings.PinnedFingerprint(host) == null) return true;   // a recognised chain, e.g. external
        if (cert is null) return false;

        return Shared.IsTrusted(host, cert.GetRawCertData());
    }

    public static bool IsLoopback(string host) {
        string h = (host ?? "").ToLowerInvariant();
        return h is "127.0.0.1" or "localhost" or "::1" or "[::1]";
    }

    /// <summary>SHA-256 of a certificate's DER bytes, as upper-case hex pairs.</summary>
    public static string Fingerprint(byte[] der)
        => string.Join(":", SHA256.HashData(der).Select(b => b.ToString("X2")));

    /// <summary>What the console shows for a certificate: host, fingerprint, Subject
    /// and expiry.</summary>
    public static Presented Describe(string host, byte[] der) {
        string fp = Fingerprint(der);
        try {
            var cert = new X509Certificate2(der);
            // The host stands in when the certificate carries no Subject.
            string subject = string.IsNullOrEmpty(cert.Subject) ? host : cert.Subject;
            return new Presented(host, fp, subject, cert.NotAfter.ToString("d MMM yyyy"));
        } catch {
            // An unparsable certificate is still fingerprinted, so it can be pinned; only the
            // Subject and expiry fall back.
            return new Presented(host, fp, host, "");             // not an X.509 document we can read
        }
    }

    /// <summary>Fingerprint of the certificate the agent is serving, read off this
    /// machine — never fetched from the agent, which is backwards (trusting the agent's
    /// word that it is trustworthy). Null when the agent serves plain http (no pairing
    /// up yet) or the file is unreadable.</summary>
    public static string? LocalAgentFingerprint() {
        try {
            string path = Path.Combine(LocalAgent.AgentDir, "tls", "cert.pem");
            if (!File.Exists(path)) return null;
            string b64 = string.Concat(File.ReadAllLines(path)
                .Where(l => !l.StartsWith("-----") && l.Length > 0));
            // The PEM body lines are joined into one base64 string; with several certificates in
            // the file they would merge into one invalid blob, and the catch then returns null.
            return b64.Length == 0 ? null : Fingerprint(Convert.FromBase64String(b64));
        } catch { return null; }
    }

    /// <summary>The agent is paired up and serving https. False when it has no
    /// certificate and keeps plain http.</summary>
    public static bool LocalAgentServesTls
        => File.Exists(Path.Combine(LocalAgent.AgentDir, "tls", "cert.pem"));
}
