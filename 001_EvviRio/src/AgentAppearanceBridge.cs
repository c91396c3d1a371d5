// SKELETON (compile only): the real class replaces this file.
using Microsoft.Web.WebView2.Core;
namespace EvviRio {
    public sealed class AgentAppearanceBridge {
        public AgentAppearanceBridge(CoreWebView2 core) => throw new NotImplementedException();
        public Task PrepareAsync(string url) => throw new NotImplementedException();
        public bool Handle(CoreWebView2WebMessageReceivedEventArgs ev) => throw new NotImplementedException();
        public static bool Permits(Uri? url, Uri? agent) => throw new NotImplementedException();
    }
}
