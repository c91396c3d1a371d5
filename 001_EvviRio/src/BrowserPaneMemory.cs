// SKELETON (compile only): the real class replaces this file.
namespace EvviRio {
    public sealed class BrowserPaneMemory {
        public bool IsOpen(string key) => throw new NotImplementedException();
        public void UserSet(string key, bool open) => throw new NotImplementedException();
        public bool AgentBrowsed(string key, bool explicitSession) => throw new NotImplementedException();
    }
}
