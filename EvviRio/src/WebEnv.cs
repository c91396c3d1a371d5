/*
 * Creates one WebView2 environment lazily and hands every caller the same cached creation task.
 * All callers share a single user-data folder under the local data directory and one extra browser
 * flag.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace EvviRio {
    /// <summary>Shared WebView2 environment: one user-data folder + the private-network request flag.</summary>
    public static class WebEnv {
        public static readonly string UserDataDir = Path.Combine(Settings.LocalDataDir, "WebView2");
        static Task<CoreWebView2Environment>? _env;

        public static Task<CoreWebView2Environment> GetAsync() {
            if (_env == null) {
                Directory.CreateDirectory(UserDataDir);
                var opts = new CoreWebView2EnvironmentOptions {
                    // Keeps public pages able to load subresources from private-network hosts.
                    AdditionalBrowserArguments = "--disable-features=BlockInsecurePrivateNetworkRequests",
                };
                _env = CoreWebView2Environment.CreateAsync(null, UserDataDir, opts);
            }
            return _env;
        }

        public static bool RuntimeAvailable(out string? version) {
            // Passing null checks the installed runtime. A lookup that throws or returns an empty
            // version both count as unavailable.
            try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(null); return !string.IsNullOrEmpty(version); }
            catch { version = null; return false; }
        }
    }
}
