namespace EvviRio;

using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>Keeps a tab's browser downloads together, and removes whatever has not finished when that happens.</summary>
public sealed class BrowserDownloads
{
    /// <summary>If a download is still running and not one byte has arrived for this long, it has stalled: cancel it and say so.</summary>
    public static TimeSpan StallLimit = TimeSpan.FromSeconds(60);

    bool _closed;
    System.Windows.Forms.Timer _watch;

    public string Directory { get; }
    public List<Record> Records { get; } = [];

    /// <summary>Called when the set of downloads changes.</summary>
    public Action OnChange = () => { };

    public BrowserDownloads(string directory = null) => Directory = directory ?? DefaultDirectory;

    IEnumerable<Record> Active => Records.Where(r => r.Operation != null);

    /// <summary>Returns downloads for API clients without exposing the native WebView2 operation object.</summary>
    public List<Dictionary<string, object>> Summaries() =>
        Active.Concat(Records.Where(r => r.Operation == null).TakeLast(20)).Select(r => r.Json()).ToList();

    /// <summary>Adds every download in the current session to an API client's result, including its local path once it is complete.</summary>
    public Dictionary<string, object> AddingMetadata(Dictionary<string, object> value)
    {
        value["downloads"] = Summaries();
        if (Records.Count > 0)
            value["download_note"] = "Downloads are saved on this Windows PC. Only status=completed includes a usable local path. "
                + "While starting/downloading, read this same session again; do not click the download link again. "
                + "Remote agents cannot read paths on this PC directly.";
        return value;
    }

    /// <summary>Saves a full WebView2 download in its own folder instead of every site sharing one Downloads folder.</summary>
    public void Begin(CoreWebView2DownloadStartingEventArgs e)
    {
        if (_closed) { e.Cancel = true; return; }
        var record = new Record();
        Records.Add(record);
        // The history is capped at 100 records by dropping the oldest finished ones; running
        // downloads are never dropped, so the count can stay above 100.
        while (Records.Count > 100)
        {
            int oldest = Records.FindIndex(r => r.Operation == null);
            if (oldest < 0) break;
            Records.RemoveAt(oldest);
        }
        // The new record counts as failed and stays in the list, so clients can see why the
        // download was refused.
        if (Active.Count() >= 8)
        {
            record.State = "failed";
            record.Error = "Too many simultaneous downloads in this tab (maximum 8).";
            e.Cancel = true;
            OnChange();
            return;
        }

        try
        {
            // A folder of its own, named by an id no site chooses: two downloads cannot
            // collide, and a site cannot aim one at another file's name.
            System.IO.Directory.CreateDirectory(Directory);
            // A download root that is a junction or symlink is refused, so files cannot be sent
            // somewhere else through a link.
            if ((new DirectoryInfo(Directory).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The download folder must be a directory, not a link.");
            record.Folder = Path.Combine(Directory, record.Id);
            System.IO.Directory.CreateDirectory(record.Folder);
            record.Filename = SafeName(Path.GetFileName(e.ResultFilePath));
            record.Destination = Path.Combine(record.Folder, record.Filename);
            // Setting Handled keeps WebView2 from showing its own download UI, so this path is
            // where the file goes.
            e.ResultFilePath = record.Destination;
            e.Handled = true;
            var op = e.DownloadOperation;
            record.Operation = op;
            record.State = "downloading";
            op.BytesReceivedChanged += (_, _) =>
            {
                // Only an increase in the highest byte count so far resets the stall clock, so a
                // repeated or lower report does not keep a stalled download alive.
                if (op.BytesReceived > record.MostBytes) { record.MostBytes = op.BytesReceived; record.LastProgress = DateTime.UtcNow; }
                OnChange();
            };
            op.StateChanged += (_, _) => Changed(record, op);
            Watch();
            ControlServer.LogLine("[download] " + record.Id + " " + record.Filename + " from " + op.Uri);
        }
        catch (Exception ex)
        {
            record.State = "failed";
            record.Error = ex.Message;
            e.Cancel = true; // WebView2 still offers its own Save/Cancel dialog, which no one is reading here.
            Remove(record);
        }
        OnChange();
    }

    void Changed(Record record, CoreWebView2DownloadOperation op)
    {
        if (op.State == CoreWebView2DownloadState.InProgress) { OnChange(); return; }
        record.Bytes = op.BytesReceived;
        if (op.TotalBytesToReceive is ulong total) record.Total = (long)total;
        // Clearing Operation is what takes the record out of Active; the byte counts have to be
        // read before this.
        record.Operation = null;
        if (op.State == CoreWebView2DownloadState.Completed)
        {
            try
            {
                var file = new FileInfo(record.Destination);
                if (!file.Exists) throw new IOException("The finished download is missing.");
                record.Bytes = file.Length;
                MarkFromInternet(record.Destination, op.Uri);
                record.State = "completed";
            }
            catch (Exception ex)
            {
                record.State = "failed";
                record.Error = ex.Message;
                Remove(record);
            }
        }
        else
        {
            var reason = op.InterruptReason;
            // A cancel made by the stall watcher also reports UserCanceled, so a stalled download
            // is reported as failed instead.
            var cancelled = reason == CoreWebView2DownloadInterruptReason.UserCanceled && !record.Stalled;
            record.State = cancelled ? "cancelled" : "failed";
            record.Error = record.Stalled
                ? "No data arrived for " + (int)StallLimit.TotalSeconds + " s, so the download was stopped. Read the page before trying again."
                : cancelled ? "The download was cancelled." : "The download failed (" + reason + ").";
            Remove(record);
        }
        ControlServer.LogLine("[download] " + record.Id + " " + record.State + (record.Error == null ? "" : ": " + record.Error));
        OnChange();
    }

    /// <summary>
    /// Cancels a download that simply stops: WebView2 reports no error of its own until the server gives up (minutes),
    /// and until then the user is waiting on silence. Low-power because it only looks once every five seconds.
    /// </summary>
    void Watch()
    {
        if (_watch != null) return;
        _watch = new System.Windows.Forms.Timer { Interval = 5000 };
        _watch.Tick += (_, _) =>
        {
            // The list is copied first because the loop marks records and schedules changes to
            // them.
            foreach (var r in Active.Where(d => !d.Stalled && DateTime.UtcNow - d.LastProgress > StallLimit).ToList())
            {
                r.Stalled = true;
                ControlServer.LogLine("[download] " + r.Id + " stalled - stopping it");
                var op = r.Operation;
                try { op.Cancel(); } catch { }
                // StateChanged may not follow Cancel for a long time. Settle the record here,
                // unless that event has already done so.
                Ui.After(5, () =>
                {
                    // If StateChanged has already settled the record, Operation no longer matches
                    // and nothing more is done here.
                    if (r.Operation != op) return;
                    r.Operation = null;
                    r.State = "failed";
                    r.Error = "No data arrived for " + (int)StallLimit.TotalSeconds + " s, so the download was stopped. Read the page before trying again.";
                    Remove(r);
                    OnChange();
                });
            }
        };
        _watch.Start();
    }

    /// <summary>True while at least one download of this tab is still in progress.</summary>
    public bool HasActive => Active.Any();

    /// <summary>The tab itself went away.</summary>
    public void CancelAll()
    {
        foreach (var r in Cancel("The tab was closed."))
            Remove(r); // a live one may still release its file after this instant; its former folder must not survive
    }

    List<Record> Cancel(string why)
    {
        // Marks the tab closed for good; Begin refuses every download that arrives after this.
        _closed = true; // later downloads of this tab are refused
        _watch?.Dispose();
        _watch = null;
        var cancelled = Active.ToList();
        foreach (var r in cancelled)
        {
            try { r.Operation.Cancel(); } catch { }
            r.Operation = null;
            r.State = "cancelled";
            r.Error = why;
        }
        return cancelled;
    }

    /// <summary>
    /// Called on quit, before the WebViews are disposed. Whatever a site saved there is
    /// its own business; a download the user never got to see the end of is not. Removal is retried for a moment,
    /// then left to the startup sweep: the app must not hang on a file Defender still holds.
    /// </summary>
    public static void CancelForQuit(IEnumerable<BrowserDownloads> all)
    {
        // Cancel runs for every tab before any deletion, so no WebView is still writing into a
        // folder while it is removed.
        var folders = all.SelectMany(d => d.Cancel("The app quit.")).Select(r => r.Folder).Where(f => f != null).ToList();
        if (folders.Count == 0) return;
        ControlServer.LogLine("[download] the app quit: cancelled " + folders.Count + " download(s) still running, removing their folders");
        var stop = DateTime.UtcNow + QuitWait;
        while (true)
        {
            // Folders that are gone or deleted are removed from the list; locked ones are tried
            // again every 100 ms until QuitWait runs out.
            folders.RemoveAll(f =>
            {
                try { if (System.IO.Directory.Exists(f)) System.IO.Directory.Delete(f, true); return true; }
                catch { return false; }
            });
            if (folders.Count == 0 || DateTime.UtcNow > stop) break;
            System.Threading.Thread.Sleep(100);
        }
        foreach (var f in folders)
            ControlServer.LogLine("[download] could not remove " + f + " on quit; the next start will");
    }

    /// <summary>How long the quit is willing to wait - long enough at the OS's file-close cost, short enough to be unnoticeable.</summary>
    public static TimeSpan QuitWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Removes the empty folders that interrupted downloads left behind.
    /// Never one created after this app started (it might belong to a concurrent instance).
    /// </summary>
    public static void SweepLeftovers(DateTime startedUtc, string directory = null)
    {
        try
        {
            var root = new DirectoryInfo(directory ?? DefaultDirectory);
            if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (var d in root.EnumerateDirectories())
                if (Guid.TryParseExact(d.Name, "D", out _) && (d.Attributes & FileAttributes.ReparsePoint) == 0
                    && d.CreationTimeUtc < startedUtc && !d.EnumerateFileSystemInfos().Any())
                    try { d.Delete(false); ControlServer.LogLine("[download] removed the empty folder of an interrupted download: " + d.Name); }
                    catch { }
        }
        catch (Exception ex) { ControlServer.LogLine("[download] could not check for leftover folders: " + ex.Message); }
    }

    /// <summary>Marks a downloaded file as coming from the internet (zone 3) without asking for anything: under Device Guard,
    /// SmartScreen and Defender decide on executables from the download's reputation, and a file without that mark
    /// is treated as made on this PC.</summary>
    static void MarkFromInternet(string path, string uri)
    {
        var ads = path + ":Zone.Identifier";
        try
        {
            // An existing Zone.Identifier stream is kept as it is rather than overwritten with a
            // plain zone 3 entry.
            if (File.Exists(ads)) return; // keep the policy WebView2 wrote for this download, if there is one
            File.WriteAllText(ads, "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + (uri ?? "about:internet") + "\r\n");
        }
        catch (Exception ex) { ControlServer.LogLine("[download] could not mark " + path + ": " + ex.Message); }
    }

    void Remove(Record r)
    {
        if (r.Folder == null) return;
        // A folder can stay locked for a short time after a cancel, so deletion is tried up to six
        // times, one second apart.
        void attempt(int left)
        {
            try { if (System.IO.Directory.Exists(r.Folder)) System.IO.Directory.Delete(r.Folder, true); }
            catch { if (left > 0) Ui.After(1.0, () => attempt(left - 1)); }
        }
        attempt(5);
    }

    /// <summary>
    /// What a site suggested, reduced to a plain filename: no path, no control or format characters, nothing NTFS or Explorer
    /// treats as special, and no name a legacy DOS device could answer for. Applied by WebView2 too, but never trusted alone.
    /// </summary>
    public static string SafeName(string suggested)
    {
        var s = (suggested ?? "").Replace('\\', '/');
        s = s[(s.LastIndexOf('/') + 1)..];
        var safe = new StringBuilder();
        foreach (var r in s.EnumerateRunes())
            if (Rune.GetUnicodeCategory(r) is not UnicodeCategory.Control and not UnicodeCategory.Format
                && r.Value is not '<' and not '>' and not ':' and not '"' and not '|' and not '?' and not '*')
                safe.Append(r.ToString()); // keep the whole character - an emoji is made of two units
        s = safe.ToString().Trim().TrimStart('.').TrimEnd('.', ' ');
        // The name is cut to 180 UTF-8 bytes; if a cut leaves half of a surrogate pair at the end,
        // that half is dropped as well.
        while (Encoding.UTF8.GetByteCount(s) > 180) { s = s[..^1]; if (s.Length > 0 && char.IsHighSurrogate(s[^1])) s = s[..^1]; }
        // The part before the first dot is checked, so "con.txt" and "COM1.tar.gz" both get an
        // underscore in front.
        if (Regex.IsMatch((s.Split('.')[0].TrimEnd()), @"^(?i:con|prn|aux|nul|com[0-9]|lpt[0-9])$")) s = "_" + s;
        // A name that is empty after cleaning, for example "...", becomes "download".
        return s.Length == 0 ? "download" : s;
    }

    /// <summary>The user's Downloads folder as the shell knows it.</summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
        uint flags, IntPtr token, out IntPtr path);

    static string DownloadsFolder()
    {
        try
        {
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var p) == 0)
            { try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(p); } finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); } }
        }
        catch { }
        // Used if the shell call fails or throws.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>%USERPROFILE%\Downloads\Bratania. Deliberately not TEMP: Downloads can be opened and searched afterward.</summary>
    public static string DefaultDirectory => Path.Combine(DownloadsFolder(), "Bratania");

    /// <summary>The JSON shape is shared with API clients; <see cref="Operation"/> is deliberately not part of it.</summary>
    public sealed class Record
    {
        public string Id { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
        public string Folder, Destination;
        public string State = "starting"; // starting, downloading, completed, cancelled, failed
        public string Filename = "";
        public long Bytes, Total;
        public string Error;
        public CoreWebView2DownloadOperation Operation;
        public DateTime LastProgress = DateTime.UtcNow;
        public long MostBytes;
        public bool Stalled;

        public Dictionary<string, object> Json()
        {
            var v = new Dictionary<string, object>
            {
                ["id"] = Id,
                ["status"] = State,
                ["filename"] = Filename,
                ["bytes_received"] = Operation?.BytesReceived ?? Bytes,
                ["local_to"] = "windows",
            };
            // The live operation's total is used while the download runs; after that, the stored
            // Total.
            long total = Operation?.TotalBytesToReceive is ulong n ? (long)n : Total;
            if (total > 0) v["total_bytes"] = total;
            if (State == "completed" && Destination != null) v["path"] = Destination;
            if (Error != null) v["error"] = Error;
            return v;
        }
    }
}
