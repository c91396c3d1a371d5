using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

namespace EvviRio;

/// <summary>The host and port of an https address.</summary>
public sealed record BrowserTlsOrigin(string Host, int Port)
{
    /// <summary>The origin of an https address, or null for anything else.</summary>
    public static BrowserTlsOrigin? From(string uri)
    {
        // Only absolute https addresses with a host qualify; http, relative and host-less
        // addresses give null.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(u.IdnHost))
            return null;
        // IdnHost turns an internationalised name into its ASCII form, and lower-casing makes
        // equal origins compare equal as records.
        var host = u.IdnHost.ToLowerInvariant();
        if (host.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return null;
        return new BrowserTlsOrigin(host, u.Port);
    }

    public string Address =>
        "https://" + (Host.Contains(':') && !Host.StartsWith('[') ? "[" + Host + "]" : Host) + ":" + Port;
}

/// <summary>A certificate the user has, at some point, agreed to go past.
/// The fingerprint is what was judged, so it cannot drift out of sync with
/// which certificate the exception applies to.</summary>
public sealed class BrowserCertificate
{
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Fingerprint { get; set; }
    public string? Subject { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidUntil { get; set; }

    [JsonIgnore]
    public BrowserTlsOrigin Origin => new(Host!, Port);

    public bool IsCurrent(DateTime? now = null)
    {
        var t = now ?? DateTime.UtcNow;
        // Half-open window: current from ValidFrom inclusive up to, but not including, ValidUntil.
        return ValidFrom <= t && t < ValidUntil;
    }

    /// <summary>The SHA-256 fingerprint in the colon-grouped form certificate
    /// viewers present it in.</summary>
    [JsonIgnore]
    public string FormattedFingerprint =>
        string.Join(":", Enumerable.Range(0, (Fingerprint ?? "").Length / 2)
            .Select(i => Fingerprint!.Substring(i * 2, 2)));

    /// <summary>
    /// Both origin and fingerprint must match, so the same certificate on another port counts as a
    /// different exception.
    /// </summary>
    public bool SameAs(BrowserCertificate? other) =>
        other is not null && Origin == other.Origin && Fingerprint == other.Fingerprint;

    /// <summary>A store that loads with bad fields is not a trust decision -
    /// an inverted window is current at no point.</summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        !string.IsNullOrEmpty(Host)
        && Port is >= 1 and <= 65535
        && Fingerprint is { Length: 64 } && Fingerprint.All(Uri.IsHexDigit);
}

/// <summary>Inspection for the path where WebView2 is asking, because the
/// embedded browser's own trust list could not decide. Kept free of the
/// live event so the decision can be tested on bytes.</summary>
public static class BrowserCertificateInspection
{
    public sealed record Result(BrowserCertificate? Certificate, string? Invalid);

    /// <summary>The full decision: the statuses allowed past, then the certificate's
    /// own account of itself.</summary>
    public static Result Inspect(CoreWebView2WebErrorStatus status, byte[]? der,
        BrowserTlsOrigin origin, DateTime nowUtc)
    {
        Result No(string why) => new(null, why);

        // Only Unknown and CertificateIsInvalid fall through to inspection; every other status,
        // including ones listed in no case, is refused.
        switch (status)
        {
            case CoreWebView2WebErrorStatus.CertificateExpired:
                return No("The certificate has expired or is not valid yet. Correct the server certificate before continuing.");
            case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                return No("The certificate was not issued for " + origin.Host + ". Fix the server certificate.");
            case CoreWebView2WebErrorStatus.CertificateRevoked:
                return No("The certificate has been revoked. Fix the server certificate.");
            default:
                return No("The certificate could not be validated for this site ("
                    + status + ").");
            case CoreWebView2WebErrorStatus.Unknown:
            case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                break;
        }

        if (der is null) return No("The server certificate could not be inspected.");

        X509Certificate2 cert;
        try { cert = new X509Certificate2(der); }
        catch { return No("The server certificate could not be inspected."); }

        using (cert)
        {
            // Compared in UTC against nowUtc; the same half-open window as IsCurrent, so the
            // stored exception agrees with this check.
            var from = cert.NotBefore.ToUniversalTime();
            var until = cert.NotAfter.ToUniversalTime();
            if (!(from <= nowUtc && nowUtc < until))
                return No("The certificate has expired or is not valid yet. Correct the server certificate before continuing.");

            var bad = "This certificate has problems beyond an unknown authority (";

            // Brackets are stripped so an IPv6 origin is matched as a bare address. Wildcards are
            // refused, so only an exact name passes.
            if (!cert.MatchesHostname(origin.Host.Trim('[', ']'), allowWildcards: false, allowCommonName: true))
                return No(bad + "it was not issued for " + origin.Host + "). Fix the server certificate.");

            var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            // With no EKU extension the certificate is unrestricted; with one present, it must
            // list server authentication or any-purpose.
            if (eku is not null &&
                !eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                    .Any(o => o.Value is "1.3.6.1.5.5.7.3.1" or "2.5.29.37.0"))
                return No(bad + "it is not issued for a TLS server). Fix the server certificate.");

            // A key usage extension that allows none of these cannot serve TLS.
            var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            if (ku is not null &&
                (ku.KeyUsages & (X509KeyUsageFlags.DigitalSignature
                    | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyAgreement)) == 0)
                return No(bad + "its key usage does not allow TLS). Fix the server certificate.");

            // Only RSA keys are size-checked; other key types are not checked for size here.
            using (var key = cert.GetRSAPublicKey())
                if (key is not null && key.KeySize < 2048)
                    return No(bad + "its RSA key is too weak). Fix the server certificate.");

            var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (string.IsNullOrWhiteSpace(subject)) subject = origin.Host;
            // The subject is data off the wire, printed by the exception dialog.
            subject = new string(subject.Where(c => !char.IsControl(c)).ToArray());
            // Capped at 200 characters, after removing control characters.
            if (subject.Length > 200) subject = subject[..200];

            return new(new BrowserCertificate
            {
                Host = origin.Host,
                Port = origin.Port,
                Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(der)),
                Subject = subject,
                ValidFrom = from,
                ValidUntil = until,
            }, null);
        }
    }
}
