// SKELETON (compile only): the real class replaces this file.
namespace EvviRio {
    public static class ChromeIntegration {
        public static void OfferIfNeeded(IWin32Window? owner) => throw new NotImplementedException();
    }
}
