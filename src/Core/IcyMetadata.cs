using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsalio.Core
{
    public sealed class IcyResult
    {
        /// <summary>The server sends ICY metadata blocks in the stream.</summary>
        public bool Supported { get; set; }
        /// <summary>The current "Artist - Title", or null when the block names none.</summary>
        public string Title { get; set; }
    }

    /// <summary>
    /// Reads the playing title of an Icecast/SHOUTcast stream through the ICY metadata protocol:
    /// asked with "Icy-MetaData: 1", the server puts a metadata block after every icy-metaint
    /// bytes of audio.
    /// </summary>
    public static class IcyMetadata
    {
        private const string TitleStart = "StreamTitle='";

        public static async Task<IcyResult> FetchAsync(HttpClient http, Uri url, CancellationToken ct)
        {
            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // One fetch gets 10 seconds, like one link probe.
                    linked.CancelAfter(TimeSpan.FromSeconds(10));

                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add("Icy-MetaData", "1");
                        using (var resp = await StreamProbe.SendAsync(http, request, linked.Token).ConfigureAwait(false))
                        {
                            if (!int.TryParse(StreamProbe.FirstHeader(resp, "icy-metaint"), out int metaint) || metaint <= 0)
                            {
                                return new IcyResult { Supported = false };
                            }
                            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                // The audio before the first block is skipped; its length byte
                                // counts the block in 16-byte units.
                                await stream.ReadExactlyAsync(new byte[metaint], 0, metaint, linked.Token).ConfigureAwait(false);
                                var length = new byte[1];
                                await stream.ReadExactlyAsync(length, 0, 1, linked.Token).ConfigureAwait(false);
                                var block = new byte[length[0] * 16];
                                await stream.ReadExactlyAsync(block, 0, block.Length, linked.Token).ConfigureAwait(false);
                                return new IcyResult { Supported = true, Title = ParseTitle(Encoding.UTF8.GetString(block)) };
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our own timeout: the server did not answer in time.
                return new IcyResult { Supported = false };
            }
        }

        private static string ParseTitle(string block)
        {
            int start = block.IndexOf(TitleStart, StringComparison.Ordinal);
            if (start < 0)
            {
                return null;
            }
            start += TitleStart.Length;
            // A title may hold an apostrophe of its own, so the end is the quote that closes the
            // field, "';".
            int end = block.IndexOf("';", start, StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }
            string title = block.Substring(start, end - start).Trim();
            return title.Length == 0 ? null : title;
        }
    }
}
