// SKELETON (compile only): the real class replaces this file.
namespace EvviRio {
    public sealed class SettingsWindow : Form {
        public static void Present(IWin32Window? owner) => throw new NotImplementedException();
    }
}
