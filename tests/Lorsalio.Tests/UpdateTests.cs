/*
 * Tests the update path. UpdateService is driven through a StubHandler, so both the feed and the
 * download come from functions. UpdateCheck's static helpers for version comparison, feed parsing,
 * download trust and hashing are called directly. The feed JSON carries a windows object with
 * version, url and sha256, plus optional notes. Hash serves both as a valid feed value and as the
 * digest the faked download must fail to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Lorsalio.Core;
using Lorsalio.Services;
using Xunit;

namespace Lorsalio.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Equals Sha256Hex of the ASCII bytes of abc, as Sha256HexIsLowerCaseHex asserts.
        /// </summary>
        const string Hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        /// <summary>
        /// Records every progress value in order so a test can check the first and last reports.
        /// </summary>
        sealed class Reports : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();
            public void Report(int value) => Values.Add(value);
        }

        [Fact]
        public async Task CheckFindsANewerReleaseAndSaysSo()
        {
            // Captured from the stub to check which address CheckAsync requests.
            Uri asked = null;
            var http = new HttpClient(new StubHandler(request =>
            {
                asked = request.RequestUri;
                return StubHandler.Text("{\"windows\":{\"version\":\"99.0.0\",\"url\":\"https://download.lorsalio.com/Lorsalio-99.0.0.exe\",\"sha256\":\"" + Hash + "\"},\"notes\":\"New things\"}");
            }));
            var updates = new UpdateService(http);
            int changed = 0;
            updates.Changed += (_, _) => changed++;

            var info = await updates.CheckAsync();

            // StartsWith lets the request add a query or further path to the feed address.
            Assert.StartsWith(UpdateCheck.FeedUrl, asked.AbsoluteUri);
            Assert.Equal("99.0.0", info.Version);
            Assert.Equal("New things", info.Notes);
            // A newer release is kept in Available and raises Changed exactly once.
            Assert.Same(info, updates.Available);
            Assert.Equal(1, changed);
        }

        [Fact]
        public async Task ADownloadWithTheWrongHashIsDeletedAndNotRun()
        {
            // Every request, the download included, returns a fixed body whose digest does not
            // match Hash, so verification must fail.
            var http = new HttpClient(new StubHandler(_ => new HttpResponseMessage
            {
                Content = new ByteArrayContent(Encoding.ASCII.GetBytes("not the installer we were promised")),
            }));
            var updates = new UpdateService(http);
            var info = new UpdateInfo { Version = "0.0.0-hash-test", Url = new Uri("https://download.lorsalio.com/setup.exe"), Sha256 = Hash };
            var progress = new Reports();
            // The temp-folder name the download is expected to use, built from the version. It
            // must be gone after the failed check.
            string path = Path.Combine(Path.GetTempPath(), "Lorsalio-0.0.0-hash-test.exe");

            await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndRunAsync(info, progress));

            // Progress starts at 0 and reaches 100 even though verification then fails.
            // IsInstalling is back to false afterwards.
            Assert.Equal(0, progress.Values[0]);
            Assert.Equal(100, progress.Values[^1]);
            Assert.False(File.Exists(path));
            Assert.False(updates.IsInstalling);
        }
    }

    public class UpdateCheckTests
    {
        const string Hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        /// <summary>
        /// Builds a feed with one windows release. Each part can be overridden to test one
        /// rejection at a time.
        /// </summary>
        static string Feed(string version, string url = "https://download.lorsalio.com/Lorsalio.exe", string sha = Hash)
            => "{\"windows\":{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\"}}";

        [Fact]
        public void CompareReadsNumericPartsALeadingVAndMissingParts()
        {
            // Parts compare as numbers, so 10 beats 9. A leading v is ignored and missing parts
            // count as zero, so 1.2 equals 1.2.0 but is below 1.2.1.
            Assert.True(UpdateCheck.Compare("1.10.0", "1.9.0") > 0);
            Assert.Equal(0, UpdateCheck.Compare("v1.2.3", "1.2.3"));
            Assert.Equal(0, UpdateCheck.Compare("1.2", "1.2.0"));
            Assert.True(UpdateCheck.Compare("1.2", "1.2.1") < 0);
        }

        [Fact]
        public void ParseIfNewerAcceptsOnlyANewerTrustedRelease()
        {
            // An upper-case hash is accepted and stored in lower case.
            var info = UpdateCheck.ParseIfNewer(Feed("1.3.0", sha: Hash.ToUpperInvariant()), "1.2.9");
            Assert.Equal("1.3.0", info.Version);
            Assert.Equal(Hash, info.Sha256);

            // Null results come from an equal version, an http url, a url on another host, a hash
            // that is not a full 64-digit hex value, and text that is not JSON.
            Assert.Null(UpdateCheck.ParseIfNewer(Feed("1.2.9"), "1.2.9"));
            Assert.Null(UpdateCheck.ParseIfNewer(Feed("1.3.0", url: "http://download.lorsalio.com/Lorsalio.exe"), "1.2.9"));
            Assert.Null(UpdateCheck.ParseIfNewer(Feed("1.3.0", url: "https://example.com/Lorsalio.exe"), "1.2.9"));
            Assert.Null(UpdateCheck.ParseIfNewer(Feed("1.3.0", sha: "abc123"), "1.2.9"));
            Assert.Null(UpdateCheck.ParseIfNewer("{ this is not json", "1.2.9"));
        }

        [Fact]
        public void OnlyTheOwnDomainOverHttpsIsTrusted()
        {
            // Both the base domain and a subdomain pass over https. A host that merely ends in the
            // same letters does not, and neither does plain http.
            Assert.True(UpdateCheck.IsTrustedDownload(new Uri("https://lorsalio.com/a.exe")));
            Assert.True(UpdateCheck.IsTrustedDownload(new Uri("https://download.lorsalio.com/a.exe")));
            Assert.False(UpdateCheck.IsTrustedDownload(new Uri("https://evillorsalio.com/a.exe")));
            Assert.False(UpdateCheck.IsTrustedDownload(new Uri("http://lorsalio.com/a.exe")));
        }

        [Fact]
        public void Sha256HexIsLowerCaseHex()
        {
            Assert.Equal(Hash, UpdateCheck.Sha256Hex(new MemoryStream(Encoding.ASCII.GetBytes("abc"))));
        }
    }
}
