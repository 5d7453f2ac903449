/*
 * Tests IcyMetadata against a local HTTP server that serves a short fake stream. Three paths show
 * a block with a title, no metadata at all, and an empty block.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class IcyMetadataTests
    {
        /// <summary>
        /// Kept small so each response is only a few dozen bytes.
        /// </summary>
        const int MetaInt = 32;

        /// <summary>A fake Icecast stream: audio, then one metadata block, then more audio. Like a
        /// real server it sends metadata only to a client that asks with Icy-MetaData: 1.</summary>
        static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            response.ContentType = "audio/mpeg";
            // This text is 41 bytes, so it takes (41 + 15) / 16 = 3 blocks of 16 bytes and is
            // padded with zeros. An empty text gives 0 blocks and a length byte of 0.
            string meta = context.Request.Url.AbsolutePath == "/titled" ? "StreamTitle='Artist - Song';StreamUrl='';" : "";
            var body = new MemoryStream();
            body.Write(new byte[MetaInt]);
            // /plain never sends icy-metaint, so FetchAsync reports it as unsupported.
            if (context.Request.Url.AbsolutePath != "/plain" && context.Request.Headers["Icy-MetaData"] == "1")
            {
                response.AddHeader("icy-metaint", MetaInt.ToString());
                int blocks = (meta.Length + 15) / 16;
                body.WriteByte((byte)blocks);
                var padded = new byte[blocks * 16];
                Encoding.UTF8.GetBytes(meta).CopyTo(padded, 0);
                body.Write(padded);
            }
            // Audio after the block, which FetchAsync never reads.
            body.Write(new byte[MetaInt]);
            response.OutputStream.Write(body.ToArray());
        }

        [Fact]
        public async Task ReadsTheTitleFromTheFirstMetadataBlock()
        {
            using var server = new LocalServer(Serve);
            using var http = new HttpClient();

            var titled = await IcyMetadata.FetchAsync(http, server.At("titled"), CancellationToken.None);
            Assert.True(titled.Supported);
            Assert.Equal("Artist - Song", titled.Title);

            var plain = await IcyMetadata.FetchAsync(http, server.At("plain"), CancellationToken.None);
            Assert.False(plain.Supported);

            // "/silent" has an empty block, so the stream counts as supported but names no title.
            var silent = await IcyMetadata.FetchAsync(http, server.At("silent"), CancellationToken.None);
            Assert.True(silent.Supported);
            Assert.Null(silent.Title);
        }
    }
}
