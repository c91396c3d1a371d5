using System.Net;
using Microsoft.Web.WebView2.Core;

namespace EvviRio;

/// <summary>
/// Bridges WebView2's Chromium cookie store and the rest of the application.
/// </summary>
public static class Cookies
{
    /// The WebView2 instance whose cookie store is read and written; null until one exists.
    public static CoreWebView2? Host;

    /// <summary>
    /// The Cookie header the agent currently accepts: Chromium's cookies for
    /// that address, name=value pairs only.
    /// </summary>
    public static Task<string?> HeaderForAsync(string baseUrl)
    {
        // Continuations run asynchronously so a caller awaiting this task never resumes inline on
        // the UI thread inside the Post callback.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            tcs.SetResult(null);
            return tcs.Task;
        }
        // The cookie manager is used on the UI thread only, so the read is marshalled there; the
        // task completes with null rather than faulting on any failure.
        Ui.Post(async () =>
        {
            try
            {
                var web = Host;
                if (web == null) { tcs.TrySetResult(null); return; }
                var cookies = await web.CookieManager.GetCookiesAsync(uri.GetLeftPart(UriPartial.Authority));
                var header = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
                // An empty store yields null, the same as "no header", so callers test one value.
                tcs.TrySetResult(header.Length == 0 ? null : header);
            }
            catch (Exception e)
            {
                ControlServer.LogLine("[cookies] read failed: " + e.Message);
                tcs.TrySetResult(null);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Imports a native HttpClient cookie container into WebView2. Returns
    /// false unless the cookies were actually stored.
    /// </summary>
    public static Task<bool> StoreAsync(IEnumerable<Cookie>? cookies)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The sequence is materialised before posting so it is enumerated once, on the calling
        // thread, and a null argument counts as empty.
        var list = (cookies ?? Enumerable.Empty<Cookie>()).ToList();
        Ui.Post(() =>
        {
            try
            {
                var web = Host;
                if (web == null || list.Count == 0) { tcs.TrySetResult(false); return; }
                foreach (var cookie in list)
                {
                    var nativeCookie = web.CookieManager.CreateCookieWithSystemNetCookie(cookie);
                    web.CookieManager.AddOrUpdateCookie(nativeCookie);
                }
                // True is reported only after every cookie was added; an exception part-way leaves
                // earlier cookies stored yet still returns false.
                tcs.TrySetResult(true);
            }
            catch (Exception e)
            {
                ControlServer.LogLine("[cookies] write failed: " + e.Message);
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }
}
