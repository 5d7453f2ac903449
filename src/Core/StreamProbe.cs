/*
 * Decides whether a link is a playable stream, a webpage, invalid or unreachable. Normalize turns
 * typed text into an absolute http/https Uri or null. ProbeAsync sends one GET that completes when
 * the headers arrive and judges the result by content type and final extension. Only for playlist
 * or uninformative types does it read a prefix of the body and pass it to Sniff. Parsed playlists
 * have their first usable entry probed recursively, to a limited depth. A suggested name travels
 * along, taken from the icy-name header or a playlist title. Caller cancellation propagates, while
 * timeouts and HTTP failures become Unreachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsalio.Core
{
    public enum LinkKind
    {
        /// <summary>Looks like a playable audio stream.</summary>
        Stream,
        /// <summary>Looks like a regular webpage (text/html).</summary>
        Webpage,
        /// <summary>Not an http/https url at all.</summary>
        Invalid,
        /// <summary>Could not be reached (error or timeout).</summary>
        Unreachable
    }

    public sealed class ProbeResult
    {
        public LinkKind Kind { get; set; }
        public Uri Url { get; set; }
        /// <summary>A human-ish name discovered along the way (e.g. ICY name or M3U title).</summary>
        public string SuggestedName { get; set; }

        /// <summary>
        /// Factory used by every return path of ProbeAsync.
        /// </summary>
        public static ProbeResult Of(LinkKind kind, Uri url, string name = null)
        {
            return new ProbeResult { Kind = kind, Url = url, SuggestedName = name };
        }
    }

    /// <summary>
    /// Classifies any link as a playable stream or a regular webpage.
    ///
    /// Decisions are based on the MIME type and the first bytes of the content:
    /// playlist files are parsed, html is recognised even when the file name
    /// pretends otherwise. The extension is only used when nothing else is known.
    /// </summary>
    public static class StreamProbe
    {
        /// <summary>
        /// Consulted only when neither content type nor content decided, as the last fallback.
        /// </summary>
        private static readonly string[] AudioExtensions =
        {
            ".mp3", ".aac", ".aacp", ".m4a", ".ogg", ".oga", ".opus", ".flac", ".m3u8", ".ts", ".mpga"
        };

        private static readonly string[] HlsTypes =
        {
            "application/vnd.apple.mpegurl",
            "application/x-mpegurl"
        };

        private static readonly string[] M3uTypes =
        {
            "audio/mpegurl",
            "audio/x-mpegurl",
            "application/mpegurl"
        };

        private static readonly string[] PlsTypes =
        {
            "audio/x-scpls",
            "audio/scpls",
            "application/pls+xml"
        };

        /// <summary>
        /// Turns raw user input into a normalized http/https url, or null when the
        /// input is not an internet link at all. Strict by design: an input with any
        /// whitespace is NOT an address, even if it could be coerced into one.
        /// </summary>
        public static Uri Normalize(string text)
        {
            // Null, empty and all-whitespace input give null.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Outer whitespace is trimmed first, then any wrapping angle brackets, quotes and
            // spaces.
            string value = text.Trim().Trim('<', '>', '"', '\'', ' ');
            // Any whitespace left inside rejects the input, instead of having it encoded.
            if (value.Length == 0 || value.Any(char.IsWhiteSpace))
            {
                return null;
            }
            if (value.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                value = "https://" + value;
            }
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                return null;
            }
            // Other schemes are rejected, even though they parsed as absolute.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }
            // A host without a dot is rejected, except localhost. A bare single word therefore
            // returns null.
            if (string.IsNullOrEmpty(uri.Host) || (uri.Host.IndexOf('.') < 0 && uri.Host != "localhost"))
            {
                return null;
            }
            return uri;
        }

        public static Task<ProbeResult> ProbeAsync(HttpClient http, Uri url, CancellationToken ct)
        {
            // The public entry point starts at depth 0 with no name.
            return ProbeAsync(http, url, null, 0, ct);
        }

        private static async Task<ProbeResult> ProbeAsync(HttpClient http, Uri url, string name, int depth, CancellationToken ct)
        {
            if (url == null)
            {
                return ProbeResult.Of(LinkKind.Invalid, null);
            }

            // Taken from the requested URL. It may be replaced below by the extension of the final
            // URL.
            string ext = Extension(url);

            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // One 10-second limit covers both the headers and the prefix read.
                    linked.CancelAfter(TimeSpan.FromSeconds(10));

                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    using (var resp = await SendAsync(http, request, linked.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            // A non-success status returns Unreachable without reading the body.
                            return ProbeResult.Of(LinkKind.Unreachable, url, name);
                        }

                        // After redirects, the request message carries the final URI. The original
                        // is used when none is available.
                        var finalUrl = resp.RequestMessage?.RequestUri ?? url;

                        string icy = FirstHeader(resp, "icy-name");
                        // The header name is used only when no name arrived from an outer
                        // playlist, so a playlist title wins.
                        if (!string.IsNullOrWhiteSpace(icy) && string.IsNullOrWhiteSpace(name))
                        {
                            name = icy.Trim();
                        }

                        // An empty string stands for a missing content type; it counts as unknown
                        // below.
                        string type = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";

                        // The final address may point at another file; its extension
                        // is evidence too (e.g. a redirect from "mymusic" to "list.m3u").
                        string finalExt = Extension(finalUrl);
                        if (finalExt.Length > 0)
                        {
                            ext = finalExt;
                        }

                        // Type and extension are ORed together. For example, text/plain with a
                        // ".m3u" path sets both typedM3u and unknownType.
                        bool typedHls = HlsTypes.Contains(type) || ext == ".m3u8";
                        bool typedM3u = M3uTypes.Contains(type) || ext == ".m3u";
                        bool typedPls = PlsTypes.Contains(type) || ext == ".pls";
                        bool unknownType = type == "text/plain" || type == "application/octet-stream" || type.Length == 0;

                        // Only these cases read the body. A declared audio type such as audio/mpeg
                        // is decided from the headers alone, without touching a possibly endless
                        // stream.
                        if (typedHls || typedM3u || typedPls || unknownType)
                        {
                            // Read a real prefix so playlists can be cross-checked
                            // against their own content instead of being trusted.
                            byte[] head;
                            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                // The buffer is 64 KB, but reading stops once at least 4096 bytes
                                // have arrived or the stream ends.
                                head = await ReadUpToAsync(stream, 65536, linked.Token).ConfigureAwait(false);
                            }
                            Sniffed kind = Sniff(head);

                            if (kind == Sniffed.Hls)
                            {
                                return ProbeResult.Of(LinkKind.Stream, finalUrl, name);
                            }
                            if (kind == Sniffed.M3u || kind == Sniffed.Pls)
                            {
                                string title;
                                // The sniffed content, not the declared type, chooses the parser.
                                Uri entry = kind == Sniffed.Pls ? ParsePls(Text(head), finalUrl, out title) : ParseM3u(Text(head), finalUrl, out title);
                                if (entry == null)
                                {
                                    // A playlist without any resolvable entry is Invalid and is
                                    // reported with the requested URL.
                                    return ProbeResult.Of(LinkKind.Invalid, url, name);
                                }
                                if (string.IsNullOrWhiteSpace(name))
                                {
                                    name = title;
                                }
                                // The probe at depth 0 follows to depth 1, and depth 1 follows to
                                // depth 2. At depth 2 the entry is returned as a Stream without a
                                // request, so a chain makes at most three requests.
                                if (depth >= 2)
                                {
                                    return ProbeResult.Of(LinkKind.Stream, entry, name);
                                }
                                // The caller's token is passed on, and the nested probe sets its
                                // own 10-second limit.
                                var followed = await ProbeAsync(http, entry, name, depth + 1, ct).ConfigureAwait(false);
                                // An unreachable entry is still reported as a Stream at that
                                // entry, because the playlist itself was valid. Any other nested
                                // result is returned unchanged.
                                return followed.Kind == LinkKind.Unreachable
                                    ? ProbeResult.Of(LinkKind.Stream, entry, name)
                                    : followed;
                            }
                            if (kind == Sniffed.Html)
                            {
                                // Webpages are reported with the requested URL, not the redirect
                                // target.
                                return ProbeResult.Of(LinkKind.Webpage, url, name);
                            }
                            if (kind == Sniffed.Audio)
                            {
                                return ProbeResult.Of(LinkKind.Stream, finalUrl, name);
                            }
                            if (typedHls)
                            {
                                // Declared HLS but the content was not recognised.
                                return ProbeResult.Of(LinkKind.Stream, finalUrl, name);
                            }
                            // Nothing recognisable inside: the extension is all that is left.
                            return ProbeResult.Of(AudioExtensions.Contains(ext) ? LinkKind.Stream : LinkKind.Webpage, finalUrl, name);
                        }

                        // Any audio/* type is an audio stream (covers MP3, AAC, OGG).
                        if (type.StartsWith("audio/", StringComparison.Ordinal) || type == "application/ogg" || type == "video/mp2t" || type == "audio/aacp")
                        {
                            return ProbeResult.Of(LinkKind.Stream, finalUrl, name);
                        }

                        // Only reached for types that skipped sniffing. HTML types give Webpage
                        // with the requested URL.
                        if (type == "text/html" || type == "application/xhtml+xml")
                        {
                            return ProbeResult.Of(LinkKind.Webpage, url, name);
                        }

                        // Unrecognised type: fall back to the extension.
                        return ProbeResult.Of(AudioExtensions.Contains(ext) ? LinkKind.Stream : LinkKind.Webpage, finalUrl, name);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown only for the caller's own cancellation.
                throw;
            }
            catch (OperationCanceledException)
            {
                // The 10-second timeout lands here and becomes Unreachable. Exceptions other than
                // those caught here propagate.
                return ProbeResult.Of(LinkKind.Unreachable, url, name);
            }
            catch (HttpRequestException)
            {
                return ProbeResult.Of(LinkKind.Unreachable, url, name);
            }
        }

        internal static Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
        {
            // Sends Connection: close with the request. ResponseHeadersRead returns once the
            // headers arrive, so a live stream body is never buffered whole.
            request.Headers.ConnectionClose = true;
            return http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        /// <summary>
        /// Returns the first line that resolves to an http/https Uri, with the title from the most
        /// recent #EXTINF before it. Example: "#EXTINF:-1,Jazz" followed by a relative "live.mp3"
        /// resolves against baseUri, with the title "Jazz".
        /// </summary>
        public static Uri ParseM3u(string text, Uri baseUri, out string title)
        {
            title = null;
            string pending = null;
            foreach (string raw in Lines(text))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                {
                    // The title is everything after the first comma. An #EXTINF line without a
                    // comma leaves the pending title unchanged.
                    int comma = line.IndexOf(',');
                    if (comma >= 0)
                    {
                        pending = line.Substring(comma + 1).Trim();
                    }
                    continue;
                }
                // All other directives and comment lines are skipped.
                if (line[0] == '#')
                {
                    continue;
                }
                // Lines that do not resolve, such as other schemes, are skipped and the scan
                // continues.
                var resolved = Resolve(line, baseUri);
                if (resolved != null)
                {
                    title = Nullify(pending);
                    return resolved;
                }
            }
            // Null when no line resolves; title stays null as well.
            return null;
        }

        public static Uri ParsePls(string text, Uri baseUri, out string title)
        {
            title = null;
            // Sorted by index, so File1 is tried before File2 whatever the order in the text. A
            // repeated index keeps the last value.
            var files = new SortedDictionary<int, string>();
            var titles = new Dictionary<int, string>();
            foreach (string raw in Lines(text))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines without "=" or starting with it are skipped; this includes the
                // "[playlist]" header.
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // The digits after "File" become the index, so File3 gives 3. A key whose
                // remainder is not an integer is ignored.
                if (key.StartsWith("File", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(4), out int fi))
                {
                    files[fi] = value;
                }
                else if (key.StartsWith("Title", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(5), out int ti))
                {
                    titles[ti] = value;
                }
            }
            foreach (var kv in files)
            {
                // The lowest-numbered entry that resolves wins.
                var resolved = Resolve(kv.Value, baseUri);
                if (resolved != null)
                {
                    // A title is taken only from the Title entry with the same index as the chosen
                    // file.
                    if (titles.TryGetValue(kv.Key, out var t))
                    {
                        title = Nullify(t);
                    }
                    return resolved;
                }
            }
            return null;
        }

        private enum Sniffed { Unknown, Hls, M3u, Pls, Html, Audio }

        /// <summary>
        /// Binary signatures are checked before any text decoding.
        /// </summary>
        private static Sniffed Sniff(byte[] head)
        {
            if (head == null || head.Length == 0)
            {
                return Sniffed.Unknown;
            }
            // Binary audio signatures.
            if (head.Length >= 3 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            {
                return Sniffed.Audio; // MP3 with ID3 tag
            }
            // An 0xFF byte followed by a byte whose top three bits are set.
            if (head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0)
            {
                return Sniffed.Audio; // MPEG audio frame sync
            }
            if (head.Length >= 4 && head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S')
            {
                return Sniffed.Audio; // OGG
            }
            if (head.Length >= 4 && head[0] == 'f' && head[1] == 'L' && head[2] == 'a' && head[3] == 'C')
            {
                return Sniffed.Audio; // FLAC
            }
            // Two transport-stream sync bytes, 188 bytes apart, which is one packet length.
            if (head[0] == 0x47 && head.Length >= 189 && head[188] == 0x47)
            {
                return Sniffed.Audio; // MPEG-TS (AAC/HLS segment)
            }

            // A leading BOM character and whitespace are stripped before the text checks.
            string text = Text(head).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                // An #EXTM3U file containing any #EXT-X- tag within the prefix counts as HLS;
                // otherwise it is a plain M3U.
                return text.IndexOf("#EXT-X-", StringComparison.OrdinalIgnoreCase) >= 0 ? Sniffed.Hls : Sniffed.M3u;
            }
            if (text.StartsWith("[playlist]", StringComparison.OrdinalIgnoreCase))
            {
                return Sniffed.Pls;
            }
            // Any text starting with "<" counts as HTML, including other markup.
            if (text.StartsWith("<", StringComparison.Ordinal))
            {
                return Sniffed.Html;
            }
            // A bare URL list without a header is parsed as M3U.
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return Sniffed.M3u;
            }
            return Sniffed.Unknown;
        }

        private static Uri Resolve(string value, Uri baseUri)
        {
            // Absolute http/https values are returned as they are.
            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                return absolute;
            }
            // Values containing ":" are never resolved relative to the base, so other schemes
            // yield null.
            if (baseUri != null && !value.Contains(":") && Uri.TryCreate(baseUri, value, out var resolved))
            {
                return resolved;
            }
            return null;
        }

        private static string Extension(Uri url)
        {
            try
            {
                // The lowercase extension of the path only, with the query ignored. It is an empty
                // string when the path has none.
                return Path.GetExtension(url.AbsolutePath ?? "").ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        private static string Text(byte[] data)
        {
            // Invalid UTF-8 sequences decode to replacement characters rather than throwing.
            return Encoding.UTF8.GetString(data);
        }

        private static IEnumerable<string> Lines(string text)
        {
            // Handles every line-ending style. A null input yields a single empty line.
            return (text ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        private static string Nullify(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        internal static string FirstHeader(HttpResponseMessage resp, string name)
        {
            // Response headers are searched first, then content headers.
            return resp.Headers.TryGetValues(name, out var values) || resp.Content.Headers.TryGetValues(name, out values)
                ? values.FirstOrDefault()
                : null;
        }

        private static async Task<byte[]> ReadUpToAsync(Stream s, int max, CancellationToken ct)
        {
            // The buffer is sized to max. A single read can return more than 4096 bytes, so the
            // result can reach max.
            var buffer = new byte[max];
            int total = 0;
            while (total < max)
            {
                int read = await s.ReadAsync(buffer, total, max - total, ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }
                total += read;
                if (total >= 4096)
                {
                    break; // enough to classify
                }
            }
            // Copies out only the bytes actually read.
            var data = new byte[total];
            Buffer.BlockCopy(buffer, 0, data, 0, total);
            return data;
        }
    }
}
