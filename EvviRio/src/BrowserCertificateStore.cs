namespace EvviRio;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Every website certificate Bratania has trusted once or saved.</summary>
public sealed class BrowserCertificateStore
{
    /// <summary>
    /// One store shared by every window, so a certificate trusted in one window counts in all of
    /// them.
    /// </summary>
    public static readonly BrowserCertificateStore Shared = new();

    /// <summary>
    /// Held only in memory: it covers certificates seen since launch and is not saved.
    /// </summary>
    readonly Dictionary<BrowserTlsOrigin, BrowserCertificate> _encountered = [];

    /// <summary>Raised when the saved certificates change.</summary>
    public event Action Changed;

    /// <summary>Saved certificates, alphabetical by origin.</summary>
    public IReadOnlyList<BrowserCertificate> Records => Settings.BrowserCertificates;

    /// <summary>Remembers the certificate last shown for its origin since launch.</summary>
    public void Encounter(BrowserCertificate c) => _encountered[c.Origin] = c;

    /// <summary>The certificate shown for this origin since launch, if any.</summary>
    public BrowserCertificate Known(BrowserTlsOrigin o) => o != null && _encountered.TryGetValue(o, out BrowserCertificate c) ? c : null;

    /// <summary>Saved certificate Bratania already recorded for this exact HTTPS origin.</summary>
    public BrowserCertificate Previous(BrowserTlsOrigin o) => Records.FirstOrDefault(r => r.Origin == o);

    /// <summary>Whether a valid saved certificate can be used directly for browsing.</summary>
    public bool Allows(BrowserCertificate c) =>
        c.IsCurrent() && Previous(c.Origin) is { } p && p.Fingerprint == c.Fingerprint;

    /// <summary>Saves a certificate. A later certificate for the same HTTPS origin replaces the earlier one.</summary>
    public void Remember(BrowserCertificate c)
    {
        if (!c.IsCurrent()) return; // never save an expired or future one
        // Drops any earlier record for the same origin, so each origin is saved at most once, then
        // keeps the list in ordinal order of its address.
        Settings.BrowserCertificates = Records.Where(r => r.Origin != c.Origin)
            .Append(c).OrderBy(r => r.Origin.Address, StringComparer.Ordinal).ToList();
        Changed?.Invoke();
    }

    /// <summary>Removes one address. Its next use asks again.</summary>
    public void Forget(BrowserCertificate c)
    {
        Settings.BrowserCertificates = Records.Where(r => r.Origin != c.Origin).ToList();
        Changed?.Invoke();
    }
}
