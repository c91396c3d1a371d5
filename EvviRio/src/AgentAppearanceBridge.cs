using Microsoft.Web.WebView2.Core;

namespace EvviRio;

/// <summary>
/// Hands the app's appearance to the agent's own web UI: the page finds
/// <c>window.BrataniaAppearance</c> ("light", "dark" or "system") before its scripts run, hears
/// a <c>bratania-appearance</c> event when it changes, and may post
/// <c>{bratania:'appearance', mode}</c> to change it, or without a mode to ask for it.
/// Only pages of the active agent's origin take part.
/// </summary>
public sealed class AgentAppearanceBridge
{
    private readonly CoreWebView2 _core;
    private string? _registered;     // origin and mode of the newest document-start script

    public AgentAppearanceBridge(CoreWebView2 core)
    {
        _core = core;
        AppAppearance.Shared.Changed += () => Ui.Post(async () =>
        {
            try
            {
                _core.Profile.PreferredColorScheme = AppAppearance.Shared.ColorScheme;
                if (Agent is { } agent) await RegisterAsync(agent);   // for reloads too
                await PushAsync();
            }
            catch (Exception e) { ControlServer.LogLine("[appearance] change: " + e.Message); }
        });
    }

    private static Uri? Agent => Uri.TryCreate(Settings.AgentUrl, UriKind.Absolute, out var a) ? a : null;

    /// <summary>Before navigating to <paramref name="url"/>: a page of the agent's origin gets the
    /// appearance at document start.</summary>
    public async Task PrepareAsync(string url)
    {
        Uri.TryCreate(url, UriKind.Absolute, out var u);
        if (!Permits(u, Agent)) return;
        try { await RegisterAsync(u!); }
        catch (Exception e) { ControlServer.LogLine("[appearance] prepare: " + e.Message); }
    }

    /// <summary>
    /// Document-start scripts cannot be taken back, so a new one is added only when the origin or
    /// the mode changed; they run in the order added, and the newest one's mode wins.
    /// </summary>
    private async Task RegisterAsync(Uri page)
    {
        var origin = page.GetLeftPart(UriPartial.Authority);
        var mode = AppAppearance.Name(AppAppearance.Shared.Mode);
        if (_registered == origin + " " + mode) return;
        _registered = origin + " " + mode;
        await _core.AddScriptToExecuteOnDocumentCreatedAsync(
            "if (location.origin === " + Json.Serialize(origin) + ") window.BrataniaAppearance = " + Json.Serialize(mode) + ";");
    }

    /// <summary>Tells an open agent page the current appearance.</summary>
    private async Task PushAsync()
    {
        try
        {
            Uri.TryCreate(_core.Source, UriKind.Absolute, out var page);
            if (!Permits(page, Agent)) return;
            var mode = Json.Serialize(AppAppearance.Name(AppAppearance.Shared.Mode));
            await _core.ExecuteScriptAsync("window.BrataniaAppearance = " + mode +
                "; window.dispatchEvent(new CustomEvent('bratania-appearance', {detail: " + mode + "}));");
        }
        catch (Exception e) { ControlServer.LogLine("[appearance] push: " + e.Message); }
    }

    /// <summary>Consumes the bridge's own messages from the agent's origin; false for any other
    /// message, which then goes on to zoom and find.</summary>
    public bool Handle(CoreWebView2WebMessageReceivedEventArgs ev)
    {
        var o = Json.ParseObject(ev.WebMessageAsJson);
        if (Json.Str(o, "bratania") != "appearance") return false;
        Uri.TryCreate(ev.Source, UriKind.Absolute, out var from);
        if (!Permits(from, Agent)) return false;
        if (Json.Str(o, "mode") is "light" or "dark" or "system")
            AppAppearance.Shared.Mode = AppAppearance.Parse(Json.Str(o, "mode"));   // Changed pushes it back
        else
            _ = PushAsync();
        return true;
    }

    /// <summary>Whether <paramref name="url"/> is on the agent's own origin: same scheme, host and port.</summary>
    public static bool Permits(Uri? url, Uri? agent) =>
        url != null && agent != null
        && string.Equals(url.Scheme, agent.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(url.Host, agent.Host, StringComparison.OrdinalIgnoreCase)
        && url.Port == agent.Port;
}
