/*
 * Exercises StreamProbe against a real loopback HTTP server. Normalize is checked on raw strings
 * alone, then ProbeAsync is sent to paths that the Serve handler answers with a stream, a web
 * page, playlists or a 404. Each probe test starts a LocalServer with Serve and shares one
 * HttpClient across its probes. Kind, Url and SuggestedName are compared as one tuple, so a single
 * assertion covers all three.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class StreamProbeTests
    {
        [Fact]
        public void NormalizeTakesOnlyALinkAndCompletesIt()
        {
            // A bare host and path gains the https scheme.
            Assert.Equal("https://radio.example/live", StreamProbe.Normalize("radio.example/live").AbsoluteUri);
            // Surrounding spaces, angle brackets and quotes are stripped, and an explicit http
            // scheme is kept.
            Assert.Equal("http://radio.example/a", StreamProbe.Normalize(" <\"http://radio.example/a\"> ").AbsoluteUri);
            // A space inside the host, a bare word and a scheme other than http or https each give
            // null.
            Assert.Null(StreamProbe.Normalize("radio example.com"));
            Assert.Null(StreamProbe.Normalize("radio"));
            Assert.Null(StreamProbe.Normalize("ftp://radio.example/a"));
        }

        /// <summary>
        /// Routes on the request path, and each case sets a content type and a body. An unknown
        /// path gets a 404 with an empty body, because body starts empty and is still written.
        /// </summary>
        static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            string body = "";
            switch (context.Request.Url.AbsolutePath)
            {
                case "/live":
                    response.ContentType = "audio/mpeg";
                    response.AddHeader("icy-name", "Test FM");
                    body = "ID3";
                    break;
                case "/page":
                    response.ContentType = "text/html";
                    body = "<html><body>Hello</body></html>";
                    break;
                case "/list.m3u":
                    response.ContentType = "audio/x-mpegurl";
                    // The entry is an absolute address built from the server's own authority, so
                    // the probe must follow it back to /live on the same port.
                    body = "#EXTM3U\n#EXTINF:-1,Jazz FM\n" + context.Request.Url.GetLeftPart(UriPartial.Authority) + "/live\n";
                    break;
                case "/list.pls":
                    response.ContentType = "audio/x-scpls";
                    // File2 comes first and points off the server, so the expected /live result
                    // with Pls FM shows the probe takes File1 rather than the first line. The
                    // relative /live is resolved against the playlist address.
                    body = "[playlist]\nFile2=http://elsewhere.example/two\nFile1=/live\nTitle1=Pls FM\nNumberOfEntries=2\n";
                    break;
                case "/hls.m3u8":
                    response.ContentType = "application/vnd.apple.mpegurl";
                    // For an HLS media playlist, the expected result keeps the .m3u8 address
                    // itself as the stream and does not follow segment1.ts.
                    body = "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:10\nsegment1.ts\n";
                    break;
                case "/empty.m3u":
                    response.ContentType = "audio/x-mpegurl";
                    // The only entry uses ftp, which Normalize rejects, so the probe ends with
                    // LinkKind.Invalid.
                    body = "#EXTM3U\n#EXTINF:-1,Nothing\nftp://radio.example/a\n";
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
            response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
        }

        static Task<ProbeResult> Probe(HttpClient http, LocalServer server, string path)
            => StreamProbe.ProbeAsync(http, server.At(path), CancellationToken.None);

        [Fact]
        public async Task ProbeTellsAStreamFromAPageAndAMissingLink()
        {
            using var server = new LocalServer(Serve);
            using var http = new HttpClient();

            var stream = await Probe(http, server, "live");
            Assert.Equal((LinkKind.Stream, server.At("live"), "Test FM"), (stream.Kind, stream.Url, stream.SuggestedName));
            Assert.Equal(LinkKind.Webpage, (await Probe(http, server, "page")).Kind);
            Assert.Equal(LinkKind.Unreachable, (await Probe(http, server, "missing")).Kind);

            // A server created and disposed at once leaves its port closed, so the connection
            // fails and the probe reports Unreachable instead of throwing.
            var closed = new LocalServer(Serve);
            closed.Dispose();
            Assert.Equal(LinkKind.Unreachable, (await Probe(http, closed, "live")).Kind);
        }

        [Fact]
        public async Task ProbeFollowsPlaylistsToTheirStream()
        {
            using var server = new LocalServer(Serve);
            using var http = new HttpClient();

            var m3u = await Probe(http, server, "list.m3u");
            Assert.Equal((LinkKind.Stream, server.At("live"), "Jazz FM"), (m3u.Kind, m3u.Url, m3u.SuggestedName));
            var pls = await Probe(http, server, "list.pls");
            Assert.Equal((LinkKind.Stream, server.At("live"), "Pls FM"), (pls.Kind, pls.Url, pls.SuggestedName));
            var hls = await Probe(http, server, "hls.m3u8");
            Assert.Equal((LinkKind.Stream, server.At("hls.m3u8")), (hls.Kind, hls.Url));
            Assert.Equal(LinkKind.Invalid, (await Probe(http, server, "empty.m3u")).Kind);
        }
    }
}
