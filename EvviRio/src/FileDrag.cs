using System.Collections.Concurrent;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace EvviRio;

/// <summary>
/// Dragging an attachment onto the desktop.
///
/// When a conversation file is dragged out, WebView2 starts a download into a
/// chrome_drag folder under the user's temp directory. Only downloads of the
/// active agent's conversation files are allowed there; the temporary folder
/// is removed once the download has finished or failed.
/// </summary>
public static class FileDrag
{
    /// Temporary copies the downloader made for files being dragged out.
    private static readonly HashSet<string> Folders = new(StringComparer.OrdinalIgnoreCase);

    /// How long a handed-off copy is kept around after the download completes,
    /// since the drop can land some seconds later.
    public static TimeSpan KeepFor = TimeSpan.FromMinutes(10);

    public static bool IsDragOut(string resultFilePath)
    {
        try
        {
            // The downloader creates its own folder under the user's temp
            // directory for every drag: chrome_drag, chrome_drag_2, chrome_drag_3…
            var folder = Path.GetDirectoryName(resultFilePath);
            // Only a file directly inside a folder whose name starts with chrome_drag counts.
            if (string.IsNullOrEmpty(folder)
                || !Path.GetFileName(folder).StartsWith("chrome_drag", StringComparison.OrdinalIgnoreCase))
                return false;
            var parent = Path.GetDirectoryName(folder);
            // The parent must be the temp directory itself; trailing separators are trimmed and
            // case is ignored so "C:\Temp\" and "c:\temp" compare equal.
            return parent != null
                && Path.GetFullPath(parent).TrimEnd('\\', '/')
                    .Equals(Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// Only downloads or archives of the active agent's session files are acted on.
    public static bool IsConversationFile(Uri? url, Uri? agent) =>
        AgentAppearanceBridge.Permits(url, agent)
        && url!.AbsolutePath == "/ui/api/session-files"
        && (url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .Where(kv => Uri.UnescapeDataString(kv[0]) == "action")
                .Select(kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "")
                .FirstOrDefault() is "download" or "archive");

    /// May be called from any thread - it arrives on WebView2's COM one.
    public static bool Handle(CoreWebView2DownloadStartingEventArgs ev, string agentUrl)
    {
        if (!IsDragOut(ev.ResultFilePath))
            return false;
        // Set before any check so even a refused drag never appears as an ordinary download.
        ev.Handled = true; // part of the drag - never shown in the downloads shelf

        var op = ev.DownloadOperation;
        var name = Path.GetFileName(ev.ResultFilePath);

        // A drag-out is the permission. Refuse anything else before a byte is read.
        Uri.TryCreate(agentUrl, UriKind.Absolute, out var agent);
        Uri.TryCreate(op.Uri, UriKind.Absolute, out var from);
        string? refused = null;
        if (!IsConversationFile(from, agent))
            refused = "not a conversation file of the active agent";
        else if (!(op.ContentDisposition ?? "").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            refused = "the agent did not return a downloadable file (" + (string.IsNullOrEmpty(op.MimeType) ? "no type" : op.MimeType) + ") - check the sign-in and try again";

        // The folder the downloader created for this drag; removed after
        // refusal, completion or failure.
        var folder = Path.GetDirectoryName(ev.ResultFilePath);
        if (refused != null)
        {
            ev.Cancel = true;
            ControlServer.LogLine("[file-drag] " + name + " refused: " + refused);
            // Deletion waits two seconds so the downloader can let go of the folder after the
            // cancel.
            Ui.After(2, () => Remove(folder));
            return true;
        }

        ControlServer.LogLine("[file-drag] " + name + " from " + from!.PathAndQuery);

        // The folder is tracked so RemoveAll can delete it on exit if its timer has not fired yet.
        lock (Folders) Folders.Add(folder!);

        op.StateChanged += (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.Completed)
            {
                ControlServer.LogLine("[file-drag] " + name + " delivered (" + op.BytesReceived + " bytes)");
                // Deletion is delayed because the drop target may still be copying the file.
                Ui.After(KeepFor.TotalSeconds, () => Remove(folder));
            }
            else if (op.State == CoreWebView2DownloadState.Interrupted)
            {
                ControlServer.LogLine("[file-drag] " + name + " failed: " + op.InterruptReason);
                Ui.After(2, () => Remove(folder));
            }
        };
        return true;
    }

    private static void Remove(string? folder)
    {
        // Never remove anything that is not recognisably one of ours.
        if (string.IsNullOrEmpty(folder) || !IsDragOut(Path.Combine(folder, "x")))
            return;
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            // The folder stays tracked if deletion fails, so a later RemoveAll tries again.
            lock (Folders) Folders.Remove(folder);
        }
        catch (Exception e)
        {
            // Locked by another application right now.
            ControlServer.LogLine("[file-drag] could not remove " + folder + ": " + e.Message);
        }
    }

    public static void RemoveAll()
    {
        List<string> all;
        // A snapshot is taken because Remove takes the same lock and changes the set.
        lock (Folders) all = Folders.ToList();
        foreach (var f in all) Remove(f);
    }
}
