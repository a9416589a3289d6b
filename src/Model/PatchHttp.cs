/*
 * Downloads text and files over HTTPS for the patch process, first through WebClient and, after a
 * connection-level failure there, through a hand-written HTTP/1.1 client over TLS. That switch is
 * remembered in directOnly, so later calls go straight to the direct path. The direct path tries
 * candidate IP addresses in order: the last address that worked, a fixed list, DNS-over-HTTPS
 * answers, then system DNS. It writes the body into a caller-owned stream and rewinds that stream
 * after each failed address. A definite non-200 reply ends the attempt at once instead of trying
 * further addresses.
 */
namespace DrariVex.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class PatchHttp
    {
        /// <summary>
        /// Timeouts in milliseconds for the TCP connect, for socket send and receive after
        /// connecting, and for each DNS-over-HTTPS request.
        /// </summary>
        private const int ConnectTimeoutMs = 4000;
        private const int IoTimeoutMs = 20000;
        private const int DohTimeoutMs = 4000;

        /// <summary>
        /// Tried after the remembered address and before any name lookup; each entry is parsed with
        /// IPAddress.Parse every time candidates are enumerated.
        /// </summary>
        private static readonly string[] KnownAddresses = { "203.0.113.10", "203.0.113.11", "203.0.113.12", "203.0.113.13" };
        /// <summary>
        /// JSON DNS query templates; {0} receives the escaped host name, and type=A asks only for
        /// IPv4 records.
        /// </summary>
        private static readonly string[] DohUrls = {
            "https://1.1.1.1/dns-query?name={0}&type=A", "https://1.0.0.1/dns-query?name={0}&type=A",
            "https://8.8.8.8/resolve?name={0}&type=A",
        };
        /// <summary>
        /// Guards reads and writes of preferred, which is written after a successful direct fetch
        /// and read when candidates are built.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Marks a server reply with a non-200 status, so DirectGet rethrows it instead of trying
        /// the next address.
        /// </summary>
        private sealed class HttpStatusException : IOException { public HttpStatusException(string message) : base(message) { } }
        /// <summary>
        /// Last address that completed a direct fetch; Candidates yields it first.
        /// </summary>
        private static IPAddress preferred;
        /// <summary>
        /// Set when the WebClient path fails on route; nothing in this class sets it back to false,
        /// so every later call uses DirectGet only.
        /// </summary>
        private static bool directOnly;

        public static string DownloadString(string url)
        {
            if (!directOnly)
            {
                try
                {
                    using (var fast = CreateWebClient())
                    {
                        fast.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store";
                        fast.Headers[HttpRequestHeader.Pragma] = "no-cache";
                        return fast.DownloadString(url);
                    }
                }
                catch (WebException ex) when (IsRouteFailure(ex)) { directOnly = true; }
            }
            // Reached when directOnly was already set or the WebClient attempt just failed on
            // route; the body is buffered in memory, decoded as UTF-8, and a leading byte-order
            // mark is stripped.
            using (var memory = new MemoryStream())
            {
                DirectGet(new Uri(url), memory, null);
                return Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
            }
        }

        public static void DownloadFile(string url, string path, Action<long> progress)
        {
            if (!directOnly)
            {
                try
                {
                    using (var fast = CreateWebClient())
                    {
                        // Reports cumulative bytes received, the same kind of value the direct
                        // path's sink passes.
                        fast.DownloadProgressChanged += (sender, e) => progress?.Invoke(e.BytesReceived);
                        // Blocks on the async download so progress events fire while the method
                        // stays synchronous.
                        fast.DownloadFileTaskAsync(new Uri(url), path).GetAwaiter().GetResult();
                    }
                    return;
                }
                catch (WebException ex) when (IsRouteFailure(ex)) { directOnly = true; }
            }
            // FileMode.Create truncates an existing file, and a FileStream is seekable, so
            // DirectGet can rewind it after a failed address.
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                DirectGet(new Uri(url), output, progress);
            }
        }

        private static WebClient CreateWebClient()
        {
            // With Proxy null and NoCacheNoStore, requests go out directly and never use a cached
            // copy.
            return new WebClient
            {
                Proxy = null,
                CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore),
                Headers = { [HttpRequestHeader.UserAgent] = Model.Config.getUserAgent() },
            };
        }

        /// <summary>
        /// Only failures where no HTTP response arrived count as route failures; an HTTP error
        /// reply such as 404 has Response set and propagates to the caller without switching paths.
        /// </summary>
        private static bool IsRouteFailure(WebException exception)
        {
            if (exception.Response != null) return false;
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.UnknownError:
                    return true;
                default:
                    return false;
            }
        }

        private static void DirectGet(Uri uri, Stream output, Action<long> progress)
        {
            // Fetch always speaks TLS, so any other scheme is rejected before a connection is
            // opened.
            if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Only https is supported: " + uri);
            Exception last = null;
            foreach (var address in Candidates(uri.Host))
            {
                // Entry position recorded for each address so a partial write can be undone; for
                // non-seekable streams the value is unused because they are never rewound.
                long start = output.CanSeek ? output.Position : 0;
                // HttpStatusException is rethrown at once because another address would give the
                // same reply; only I/O, socket, authentication and timeout errors move on, and
                // others such as a FormatException from a bad chunk size propagate.
                try
                {
                    Fetch(address, uri, output, progress);
                    lock (Sync) preferred = address;
                    return;
                }
                catch (HttpStatusException) { throw; }
                catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is AuthenticationException || ex is TimeoutException)
                {
                    last = ex;
                    // A failed transfer must not leave a partial patch-list/exe behind. Rewind the
                    // caller-owned stream to its entry position; the next address rewrites it.
                    if (!output.CanSeek) throw;
                    // Example: a file entered at position 0 that got 5,000 bytes before a timeout
                    // is truncated back to 0, so the next address writes from a clean start.
                    output.SetLength(start);
                    output.Position = start;
                }
            }
            // Reached when every candidate failed or none was produced; the last error is kept as
            // the inner exception and its message is appended.
            throw new System.IO.IOException("Sunucuya hiçbir adresten bağlanılamadı (" + uri.Host + "). " + (last == null ? "" : last.Message), last);
        }

        /// <summary>
        /// Yields distinct addresses lazily, filtered by their string form; DirectGet stops
        /// enumerating on success, so DNS-over-HTTPS and system DNS run only if earlier candidates
        /// fail.
        /// </summary>
        private static IEnumerable<IPAddress> Candidates(string host)
        {
            var seen = new HashSet<string>();
            IPAddress sticky;
            // Copied under the lock, so the check and the yield use one consistent value.
            lock (Sync) sticky = preferred;
            if (sticky != null && seen.Add(sticky.ToString())) yield return sticky;
            foreach (var known in KnownAddresses) if (seen.Add(known)) yield return IPAddress.Parse(known);
            foreach (var address in DohLookup(host)) if (seen.Add(address.ToString())) yield return address;
            IPAddress[] resolved;
            // System resolver last; a SocketException from it yields no addresses instead of
            // failing the download.
            try { resolved = Dns.GetHostAddresses(host); }
            catch (SocketException) { resolved = new IPAddress[0]; }
            foreach (var address in resolved) if (seen.Add(address.ToString())) yield return address;
        }

        /// <summary>
        /// Queries each endpoint in order and returns as soon as one yields at least one A record;
        /// an empty list means no endpoint gave a usable answer.
        /// </summary>
        private static List<IPAddress> DohLookup(string host)
        {
            var found = new List<IPAddress>();
            foreach (var template in DohUrls)
            {
                // Network, JSON and cast errors from one endpoint are swallowed so the next
                // endpoint is tried.
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(string.Format(CultureInfo.InvariantCulture, template, Uri.EscapeDataString(host)));
                    request.Proxy = null;
                    request.Timeout = DohTimeoutMs;
                    request.ReadWriteTimeout = DohTimeoutMs;
                    request.Accept = "application/dns-json";
                    request.UserAgent = Model.Config.getUserAgent();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // A reply without an Answer array, such as for an unknown name, moves on
                        // to the next endpoint.
                        var answer = JObject.Parse(reader.ReadToEnd())["Answer"];
                        if (answer == null)
                        {
                            continue;
                        }
                        foreach (var item in answer)
                        {
                            IPAddress address;
                            // Type 1 is an A record; other entries in the same answer, such as
                            // CNAME records, are skipped.
                            if ((int?)item["type"] == 1 && IPAddress.TryParse((string)item["data"], out address)) found.Add(address);
                        }
                    }
                    if (found.Count > 0) return found;
                }
                catch (Exception ex) when (ex is WebException || ex is System.IO.IOException || ex is JsonException || ex is InvalidCastException) { }
            }
            return found;
        }

        /// <summary>
        /// Connects to the given address but presents uri.Host for TLS and the Host header, so
        /// certificate and virtual host match the domain rather than the IP; sends one GET and
        /// streams the body into output through sink.
        /// </summary>
        private static void Fetch(IPAddress address, Uri uri, Stream output, Action<long> progress)
        {
            using (var client = new TcpClient(address.AddressFamily))
            {
                bool connected;
                // Wait returns false on timeout; the inner SocketException is unwrapped so
                // DirectGet's exception filter recognizes it.
                try { connected = client.ConnectAsync(address, uri.Port).Wait(ConnectTimeoutMs) && client.Connected; }
                catch (AggregateException ex) when (ex.InnerException is SocketException) { throw (SocketException)ex.InnerException; }
                if (!connected) throw new TimeoutException("Bağlantı zaman aşımı: " + address);
                client.ReceiveTimeout = IoTimeoutMs;
                client.SendTimeout = IoTimeoutMs;
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    // AuthenticateAsClient validates this certificate against Host; SNI remains the
                    // public domain.
                    ssl.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, false);
                    // Accept-Encoding identity keeps the body uncompressed since nothing here
                    // decodes it, and Connection: close lets a body with no length end when the
                    // server closes.
                    string request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nUser-Agent: " + Model.Config.getUserAgent() + "\r\nCache-Control: no-cache, no-store\r\nPragma: no-cache\r\nAccept-Encoding: identity\r\nConnection: close\r\n\r\n";
                    byte[] bytes = Encoding.ASCII.GetBytes(request);
                    ssl.Write(bytes, 0, bytes.Length);
                    ssl.Flush();
                    var reader = new BufferedReader(ssl);
                    string statusLine = reader.ReadLine();
                    // A null status line means the server closed the connection before replying.
                    string[] statusParts = statusLine == null ? new string[0] : statusLine.Split(' ');
                    if (statusParts.Length < 2 || !statusParts[0].StartsWith("HTTP/", StringComparison.Ordinal)) throw new System.IO.IOException("Geçersiz sunucu yanıtı: " + statusLine);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string header = reader.ReadLine();
                    // Headers end at the blank line; a repeated header name keeps its last value.
                    while (!string.IsNullOrEmpty(header))
                    {
                        int colon = header.IndexOf(':');
                        if (colon > 0) headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                        header = reader.ReadLine();
                    }
                    // Any status other than 200, redirects included, ends the download with
                    // HttpStatusException and is not retried on other addresses.
                    if (statusParts[1] != "200") throw new HttpStatusException("Sunucu hatası: " + statusParts[1] + " (" + uri.AbsolutePath + ")");
                    long received = 0;
                    // received accumulates across chunks, so progress always gets the total bytes
                    // written so far.
                    Action<byte[], int> sink = (buffer, count) => { output.Write(buffer, 0, count); received += count; progress?.Invoke(received); };
                    string transferEncoding;
                    // Chunked encoding is checked before Content-Length, as HTTP/1.1 gives it
                    // precedence.
                    if (headers.TryGetValue("Transfer-Encoding", out transferEncoding) && transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        while (true)
                        {
                            string size = reader.ReadLine() ?? throw new System.IO.IOException("Yanıt yarıda kesildi.");
                            int extension = size.IndexOf(';');
                            // Chunk extensions after ';' are dropped; example: "1A3F;x=y" gives
                            // 0x1A3F = 4096 + 2560 + 48 + 15 = 6719 bytes.
                            long length = long.Parse(extension >= 0 ? size.Substring(0, extension) : size, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                            // A zero-size chunk ends the body; trailers are not read because the
                            // connection is closed afterwards.
                            if (length == 0) break;
                            reader.Copy(length, sink);
                            // Consumes the CRLF that follows each chunk's data.
                            reader.ReadLine();
                        }
                        return;
                    }
                    string lengthHeader;
                    long contentLength;
                    if (headers.TryGetValue("Content-Length", out lengthHeader) && long.TryParse(lengthHeader, NumberStyles.Integer, CultureInfo.InvariantCulture, out contentLength))
                    {
                        reader.Copy(contentLength, sink);
                    }
                    else
                    {
                        // Without a usable length the body runs until the server closes the
                        // connection.
                        reader.Copy(-1, sink);
                    }
                }
            }
        }

        /// <summary>
        /// Buffers reads from the TLS stream so header lines can be parsed byte by byte and the
        /// bytes already read past them still reach the body copy; offset to count is the unread
        /// part of buffer.
        /// </summary>
        private sealed class BufferedReader
        {
            private readonly Stream stream;
            private readonly byte[] buffer = new byte[81920];
            private int offset, count;
            public BufferedReader(Stream stream) { this.stream = stream; }
            private bool Fill()
            {
                offset = 0;
                count = stream.Read(buffer, 0, buffer.Length);
                return count > 0;
            }
            /// <summary>
            /// Treats each byte as one char up to LF and drops a trailing CR; at end of stream it
            /// returns null if nothing was read, otherwise the unterminated last line.
            /// </summary>
            public string ReadLine()
            {
                var line = new StringBuilder();
                while (true)
                {
                    if (offset >= count && !Fill()) return line.Length == 0 ? null : line.ToString();
                    char value = (char)buffer[offset++];
                    if (value == '\n') return line.ToString().TrimEnd('\r');
                    line.Append(value);
                    // Caps a line at 16384 chars so an endless header line cannot grow memory
                    // without limit.
                    if (line.Length > 16384) throw new System.IO.IOException("Sunucu yanıt başlığı çok uzun.");
                }
            }
            /// <summary>
            /// Passes exactly length bytes to sink, or everything until end of stream when length
            /// is negative; a non-negative length that ends early throws, and zero copies nothing.
            /// </summary>
            public void Copy(long length, Action<byte[], int> sink)
            {
                long remaining = length;
                while (length < 0 || remaining > 0)
                {
                    if (offset >= count && !Fill())
                    {
                        if (length < 0) return;
                        throw new System.IO.IOException("Yanıt yarıda kesildi.");
                    }
                    int chunk = count - offset;
                    // Example: 81920 buffered bytes with 1000 remaining passes 1000 and leaves the
                    // rest for the next ReadLine, such as a chunk's trailing CRLF.
                    if (length >= 0 && chunk > remaining) chunk = (int)remaining;
                    // At offset 0 the buffer itself is passed with count to avoid a copy;
                    // otherwise the unread slice is copied into a new array because sink writes
                    // from index 0.
                    if (offset == 0) sink(buffer, chunk);
                    else
                    {
                        var copy = new byte[chunk];
                        System.Buffer.BlockCopy(buffer, offset, copy, 0, chunk);
                        sink(copy, chunk);
                    }
                    offset += chunk;
                    remaining -= chunk;
                }
            }
        }
    }
}
