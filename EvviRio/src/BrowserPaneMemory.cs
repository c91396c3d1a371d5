namespace EvviRio;

/// <summary>
/// Whether the browser pane is open, per conversation. The user's own choice (the toggle, an
/// explicit request to show a tab) wins; without one, a conversation whose agent opened a session
/// of its own counts as open.
/// </summary>
public sealed class BrowserPaneMemory
{
    readonly Dictionary<string, bool> _userChoice = new();
    readonly HashSet<string> _agentOpened = new();

    /// <summary>The pane state to restore when the conversation comes on screen.</summary>
    public bool IsOpen(string key) =>
        _userChoice.TryGetValue(key, out var open) ? open : _agentOpened.Contains(key);

    /// <summary>The user opened or closed the pane while this conversation was on screen.</summary>
    public void UserSet(string key, bool open) => _userChoice[key] = open;

    /// <summary>
    /// Agent activity in the conversation. A session the agent opened explicitly marks the pane
    /// open; actions in an existing tab only keep what is there. Returns whether the pane should
    /// be open for it; a choice the user made is never overridden.
    /// </summary>
    public bool AgentBrowsed(string key, bool explicitSession)
    {
        if (_userChoice.TryGetValue(key, out var open)) return open;
        if (explicitSession) _agentOpened.Add(key);
        return _agentOpened.Contains(key);
    }
}
