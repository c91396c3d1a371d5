// Members the sources call that net48 lacks and no package supplies. Each behaves as its .NET
// counterpart does; the extension blocks sit in the global namespace so they apply everywhere.
global using static Compat;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace System.Windows.Forms
{
    /// <summary>The process DPI modes of .NET's WinForms.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Net.Http
{
    /// <summary>Why an HTTP request failed, as .NET 8 reports it.</summary>
    public enum HttpRequestError
    {
        Unknown, NameResolutionError, ConnectionError, SecureConnectionError, HttpProtocolError,
        ExtendedConnectNotSupported, VersionNegotiationError, UserAuthenticationError, ProxyTunnelError,
        InvalidResponse, ResponseEnded, ConfigurationLimitExceeded,
    }
}

namespace System.Text
{
    /// <summary>A Unicode scalar value, the part of .NET's Rune that the sources use.</summary>
    public readonly struct Rune
    {
        public int Value { get; }
        public Rune(int value) => Value = value;
        public static UnicodeCategory GetUnicodeCategory(Rune value) =>
            CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(value.Value), 0);
        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

static class Compat
{
    /// <summary>
    /// .NET's Control.LogicalToDeviceUnits, which Mono's WinForms lacks: a 96-dpi length in this
    /// screen's pixels. Mono draws every window at the screen's DPI, so that is the device DPI.
    /// Imported with "using static" so the controls' unqualified calls find it.
    /// </summary>
    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi.Value / 96.0);

    static readonly Lazy<float> ScreenDpi = new(() => { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; });

    extension(Control control)
    {
        public int LogicalToDeviceUnits(int value) => Compat.LogicalToDeviceUnits(value);
    }

    extension(Application)
    {
        /// <summary>As in .NET: asks for the DPI mode and says whether it was set. Mono scales
        /// nothing per monitor, so only DpiUnaware is what the process already has.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.DpiUnaware;
    }

    static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Grey text shown while the box is empty and has no focus.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var l) ? l.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var cue))
                {
                    cue = new Label { ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, AutoSize = false, Dock = DockStyle.Fill, Cursor = Cursors.IBeam };
                    cue.Click += (_, _) => box.Focus();
                    void Sync() => cue.Visible = box.TextLength == 0 && !box.Focused && cue.Text.Length > 0;
                    box.TextChanged += (_, _) => Sync();
                    box.GotFocus += (_, _) => Sync();
                    box.LostFocus += (_, _) => Sync();
                    box.Controls.Add(cue);
                    Placeholders.Add(box, cue);
                }
                cue.Text = value ?? "";
                cue.Visible = box.TextLength == 0 && !box.Focused && cue.Text.Length > 0;
            }
        }
    }

    extension(string s)
    {
        /// <summary>The scalar values of the string; a lone surrogate comes out as U+FFFD.</summary>
        public IEnumerable<Rune> EnumerateRunes()
        {
            for (var i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    yield return new Rune(char.ConvertToUtf32(s[i], s[++i]));
                else
                    yield return new Rune(char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
            }
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(TcpListener listener)
    {
        /// <summary>Accepts a connection; a cancelled token ends the wait with OperationCanceledException.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
        {
            var accept = listener.AcceptTcpClientAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
                if (await Task.WhenAny(accept, cancelled.Task) != accept)
                {
                    _ = accept.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Close(); }, TaskScheduler.Default);
                    throw new OperationCanceledException(cancellationToken);
                }
            return await accept;
        }
    }

    extension(HttpRequestException e)
    {
        /// <summary>The kind of failure, read from the exception the request failed with.</summary>
        public HttpRequestError HttpRequestError
        {
            get
            {
                for (Exception? x = e.InnerException; x != null; x = x.InnerException)
                    switch (x)
                    {
                        case WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure }:
                        case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                            return HttpRequestError.NameResolutionError;
                        case WebException { Status: WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure }:
                        case AuthenticationException:
                            return HttpRequestError.SecureConnectionError;
                        case WebException { Status: WebExceptionStatus.ConnectFailure }:
                        case SocketException:
                            return HttpRequestError.ConnectionError;
                    }
                return HttpRequestError.Unknown;
            }
        }
    }

    extension(ZipFile)
    {
        /// <summary>Extracts every entry under the folder, replacing files already there when told to.</summary>
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var zip = ZipFile.OpenRead(sourceArchiveFileName);
            var root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                var dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException("Extracting the zip entry would have resulted in a file outside the specified destination directory.");
                if (entry.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwriteFiles);
            }
        }
    }

    extension(X509Certificate2 cert)
    {
        /// <summary>
        /// Whether the certificate names the host: the SAN's DNS and IP entries when it has any,
        /// else (when allowed) the subject's common name. A wildcard covers one leftmost label.
        /// </summary>
        public bool MatchesHostname(string hostname, bool allowWildcards = true, bool allowCommonName = true)
        {
            hostname = hostname.TrimEnd('.');
            var ip = IPAddress.TryParse(hostname, out var parsed) ? parsed : null;
            var dns = new List<string>();
            var ips = new List<IPAddress>();
            if (cert.Extensions["2.5.29.17"] is { } san)
                ReadSan(san.RawData, dns, ips);
            if (dns.Count > 0 || ips.Count > 0)
                return ip != null ? ips.Any(a => a.Equals(ip)) : dns.Any(d => NameMatches(d, hostname, allowWildcards));
            if (!allowCommonName) return false;
            var cn = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (string.IsNullOrEmpty(cn)) return false;
            return ip != null ? IPAddress.TryParse(cn, out var cnIp) && cnIp.Equals(ip) : NameMatches(cn, hostname, allowWildcards);
        }
    }

    static bool NameMatches(string pattern, string host, bool allowWildcards)
    {
        pattern = pattern.TrimEnd('.');
        if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase)) return true;
        if (!allowWildcards || !pattern.StartsWith("*.", StringComparison.Ordinal)) return false;
        var dot = host.IndexOf('.');
        return dot > 0 && string.Equals(pattern.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads the GeneralNames sequence: [2] dNSName and [7] iPAddress entries.</summary>
    static void ReadSan(byte[] der, List<string> dns, List<IPAddress> ips)
    {
        var i = 0;
        if (der.Length < 2 || der[i++] != 0x30) return;
        var end = ReadLength(der, ref i) + i;
        while (i < end && i < der.Length)
        {
            var tag = der[i++];
            var len = ReadLength(der, ref i);
            if (i + len > der.Length) return;
            if (tag == 0x82) dns.Add(Encoding.ASCII.GetString(der, i, len));
            else if (tag == 0x87 && (len == 4 || len == 16)) ips.Add(new IPAddress(der.Skip(i).Take(len).ToArray()));
            i += len;
        }
    }

    static int ReadLength(byte[] der, ref int i)
    {
        int len = der[i++];
        if (len < 0x80) return len;
        var n = len & 0x7F;
        len = 0;
        while (n-- > 0) len = (len << 8) | der[i++];
        return len;
    }
}
