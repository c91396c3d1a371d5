using System.Net.Http;
using System.Text;

namespace EvviRio;

/// <summary>
/// The local agent's connection to the browser: paused while the app is closed, resumed when
/// the local agent is ready again. Each action is posted to the agent with the app's session.
/// </summary>
public sealed class ChromeConnection
{
    public static readonly ChromeConnection Shared = new();

    private static readonly HttpClient Http = AgentTrust.NewClient(TimeSpan.FromSeconds(5), false);

    /// <summary>Sends <paramref name="action"/> ("pause", "resume") in the background, signing in first
    /// when there is no session yet.</summary>
    public void Perform(string action)
    {
        var local = LocalAgent.Shared;
        if (string.IsNullOrEmpty(local.SessionCookie)) local.Login(ok => _ = SendAsync(action));
        else _ = SendAsync(action);
    }

    /// <summary>Sends "pause" as the app closes, waiting two seconds at most, so a dead agent never
    /// holds up the quit.</summary>
    public void PauseOnQuit()
    {
        try { Task.Run(() => SendAsync("pause")).Wait(TimeSpan.FromSeconds(2)); }
        catch { }
    }

    private static async Task<bool> SendAsync(string action)
    {
        var local = LocalAgent.Shared;
        // The connection is the local agent's: with none installed there is nobody to tell.
        if (!local.IsInstalled) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, local.Entry.ApiBase + "/ui/api/browser-connection")
            {
                Content = new StringContent(Json.Serialize(new Dictionary<string, string> { ["action"] = action }), Encoding.UTF8, "application/json"),
            };
            if (local.SessionCookie is { Length: > 0 } cookie) req.Headers.TryAddWithoutValidation("Cookie", cookie);
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            ControlServer.LogLine("[chrome] " + action + ": " + (int)resp.StatusCode);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            ControlServer.LogLine("[chrome] " + action + " failed: " + e.Message);
            return false;
        }
    }
}
