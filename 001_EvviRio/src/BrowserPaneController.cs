// SKELETON (compile only): the real class replaces this file.
namespace EvviRio {
    public sealed class BrowserPaneController : UserControl {
        public sealed record Presentation(bool Shown, bool Viewed, bool PaneVisible, bool AppActive);
        public Func<string?, bool, bool>? OnAgentActivity;
        public Func<string?, bool>? OnPresentRequest;
        public FindBar Find => throw new NotImplementedException();
        public string? ViewedConversation => throw new NotImplementedException();
        public IReadOnlyList<BrowserTab> Tabs => throw new NotImplementedException();
        public int AgentTabCount => throw new NotImplementedException();
        public BrowserTab CreateTab(string? url, string? id, TabOwner? owner, bool activate, bool revealPane) => throw new NotImplementedException();
        public void OpenUserTab(string url) => throw new NotImplementedException();
        public BrowserTab? Tab(string id) => throw new NotImplementedException();
        public void CloseTab(string id) => throw new NotImplementedException();
        public void CloseCurrentTab() => throw new NotImplementedException();
        public void ShowConversation(string key) => throw new NotImplementedException();
        public Presentation Present(BrowserTab tab) => throw new NotImplementedException();
        public bool AgentTouched(BrowserTab tab, bool foreground) => throw new NotImplementedException();
        public string? ClosedByLimitNote(string id) => throw new NotImplementedException();
        public List<Dictionary<string, object>> SessionSummaries(string? ownerKey) => throw new NotImplementedException();
        public void CursorApproach(BrowserTab tab, Dictionary<string, object> target, bool submitting, Action proceed) => throw new NotImplementedException();
        public void HideAgentCursor() => throw new NotImplementedException();
        public void FocusAddressBar() => throw new NotImplementedException();
        public void Zoom(int direction) => throw new NotImplementedException();
        public void ZoomReset() => throw new NotImplementedException();
        public void ApplyZoomToAll() => throw new NotImplementedException();
    }
}
