// SKELETON (compile only): the real class replaces this file.
namespace EvviRio {
    public sealed class ChromeConnection {
        public static readonly ChromeConnection Shared = new();
        public void Perform(string action) => throw new NotImplementedException();
        public void PauseOnQuit() => throw new NotImplementedException();
    }
}
