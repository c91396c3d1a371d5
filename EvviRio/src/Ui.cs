using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvviRio {
    public static class Ui {
        /// <summary>Any control on the UI thread - created before anything can call Post().</summary>
        public static Control Anchor;

        public static void Post(Action a) {
            var anchor = Anchor;
            // With no usable anchor the action runs inline on the calling thread.
            if (anchor == null || anchor.IsDisposed || !anchor.IsHandleCreated) { Safe(a); return; }
            // Returns at once. Exceptions surface inside Safe on the UI thread, never to the
            // caller.
            if (anchor.InvokeRequired) { anchor.BeginInvoke(new Action(() => Safe(a))); return; }
            Safe(a);
        }

        /// <summary>Like Post, but synchronous. Use sparingly: terminal teardown needs this ordering.</summary>
        public static void Run(Action a) {
            var anchor = Anchor;
            // Runs inline when already on the UI thread or without an anchor. Otherwise it blocks
            // until the UI thread has run it.
            if (anchor == null || anchor.IsDisposed || !anchor.IsHandleCreated || !anchor.InvokeRequired) Safe(a);
            else anchor.Invoke(new Action(() => Safe(a)));
        }

        public static void After(double seconds, Action a) {
            Post(() => {
                // Created inside Post so the WinForms timer belongs to the UI thread and ticks
                // there. The 1 ms floor covers zero, negative and sub-millisecond delays such as
                // 0.0004 s.
                var t = new Timer { Interval = Math.Max(1, (int)(seconds * 1000)) };
                // One-shot: the first tick stops and disposes it before running the action.
                t.Tick += (_, _) => { t.Stop(); t.Dispose(); Safe(a); };
                t.Start();
            });
        }

        public static void RequestAttention(Form f) {
            // Flash only, so keyboard focus stays where the user has it.
            try {
                // FLASHW_TIMERNOFG keeps the flash going until the window comes to the foreground.
                var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = f.Handle, dwFlags = FLASHW_CAPTION | FLASHW_TRAY | FLASHW_TIMERNOFG, uCount = 3 };
                FlashWindowEx(ref info);
            } catch { }
        }

        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO info);
        const uint FLASHW_CAPTION = 0x00000001, FLASHW_TRAY = 0x00000002, FLASHW_TIMERNOFG = 0x0000000C;
        [StructLayout(LayoutKind.Sequential)] struct FLASHWINFO {
            public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
        }
        /// <summary>
        /// Disposed-object errors are dropped silently. Everything else is logged, never rethrown.
        /// </summary>
        static void Safe(Action a) {
            try { a(); }
            catch (ObjectDisposedException) { }
            catch (Exception e) { ControlServer.LogLine("[ui] " + e); }
        }
    }

    /// <summary>The recent ordinary navigations of a customer's own session, oldest first.</summary>
    public sealed class UserActivityLog {
        public sealed record Event(DateTime At, string Kind, string Url, string From);

        public const int Capacity = 40;
        readonly List<Event> _events = new();
        /// <summary>
        /// Values are absolute positions: events dropped so far plus the log length at hand-off.
        /// </summary>
        readonly Dictionary<string, int> _reported = new(); // events already handed to each conversation
        int _dropped;                                       // events that aged out before being reported

        public IReadOnlyList<Event> Events => _events;

        public void Record(string kind, string url, string from = "", DateTime? at = null) {
            _events.Add(new Event(at ?? DateTime.UtcNow, kind, url, from ?? ""));
            if (_events.Count <= Capacity) return;
            // The 41st event drops the oldest one and raises _dropped to 1.
            var over = _events.Count - Capacity;
            _events.RemoveRange(0, over);
            _dropped += over;
        }

        /// <summary>Every event this conversation has not seen yet, bounded by the log itself.</summary>
        public List<Event> Take(string conversation) {
            // A conversation first asking after an hour of activity gets the last forty events, not the whole log.
            var seen = Math.Max(0, (_reported.TryGetValue(conversation, out var n) ? n : 0) - _dropped);
            // Example: a conversation last told 30, with 25 events since. Then _dropped is 15 and
            // the count is 40, so seen is 15 and the last 25 are returned.
            var fresh = _events.Skip(Math.Min(seen, _events.Count)).ToList();
            // Equal calls with no new events return an empty list.
            _reported[conversation] = _dropped + _events.Count;
            return fresh;
        }

        public static List<Dictionary<string, object>> Json(IEnumerable<Event> events) =>
            events.Select(e => {
                // Times are rendered in UTC to the second with invariant digits. "from" is omitted
                // when empty.
                var entry = new Dictionary<string, object> {
                    ["at"] = e.At.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    ["kind"] = e.Kind, ["url"] = e.Url,
                };
                if (e.From.Length > 0) entry["from"] = e.From;
                return entry;
            }).ToList();

        /// <summary>
        /// Whether a completed navigation was the customer's own action and which kind.
        /// </summary>
        public static string? Classify(CoreWebView2NavigationKind kind, string pending, bool userInput, bool posted) {
            // A pending back/forward or reload started by the app counts even without input, but
            // only if the completed kind matches.
            if (pending == "back_forward" && kind == CoreWebView2NavigationKind.BackOrForward) return pending;
            if (pending == "reload" && kind == CoreWebView2NavigationKind.Reload) return pending;
            // Other loads count only when they began after recent input from the customer.
            if (!userInput) return null;
            return kind switch {
                CoreWebView2NavigationKind.Reload => "reload",
                CoreWebView2NavigationKind.BackOrForward => "back_forward",
                _ => posted ? "form" : "link",
            };
        }
    }

    /// <summary>
    /// The operating system's account of keyboard and mouse input - the same source any other
    /// application consults, so it follows layouts, scrolling, clicks and other programs alike.
    /// </summary>
    public static class UserInput {
        /// <summary>
        /// Time since the last keyboard or mouse input in any application.
        /// The OS's millisecond tick counter is 32-bit: the elapsed difference rolls over safely, ~49.7 days of idle aside.
        /// </summary>
        public static TimeSpan Since {
            get {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
                // The unchecked 32-bit difference survives the tick counter wrapping. 0xFFFFFF00
                // then 0x100 gives 512 ms. A failed call yields MaxValue, so InTab returns false.
                return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - info.Time))) : TimeSpan.MaxValue;
            }
        }

        /// <summary>
        /// OS activity alone, which a click elsewhere on the desktop would also satisfy; the tab must actually
        /// be this app's foreground window, and the control itself must have keyboard focus.
        /// </summary>
        public static bool InTab(Control view, TimeSpan window) {
            if (view == null || view.IsDisposed || Since > window) return false;
            var form = view.FindForm();
            return form != null && GetForegroundWindow() == form.Handle && view.ContainsFocus;
        }

        [StructLayout(LayoutKind.Sequential)] struct LastInputInfo { public uint Size, Time; }
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    }
}
