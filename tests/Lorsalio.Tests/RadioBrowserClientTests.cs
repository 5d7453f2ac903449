/*
 * Tests RadioBrowserClient against canned responses from a stub handler. The tests cover country
 * grouping, search parameters and dropped stations, failover between mirrors, and the fallbacks of
 * DirectoryStation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lorsalio.Core;
using Xunit;

namespace Lorsalio.Tests
{
    public class RadioBrowserClientTests
    {
        /// <summary>
        /// Two mirror hosts, so a failure on one can be retried on the other.
        /// </summary>
        const string Mirrors = "[{\"name\":\"one.example\"},{\"name\":\"two.example\"}]";

        /// <summary>The directory with its mirror list; every other request goes to answer.</summary>
        static RadioBrowserClient Directory(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            // The mirror list is always answered here, so each test only supplies the directory's
            // own replies.
            return new RadioBrowserClient(new HttpClient(new StubHandler(request =>
                request.RequestUri.AbsolutePath == "/json/servers" ? StubHandler.Text(Mirrors) : answer(request))));
        }

        [Fact]
        public async Task CountriesAreGroupedByCodeAndEmptyOnesDropped()
        {
            // "de" with 3 and "DE" with 2 merge into DE:5, and "at" comes back as AT. The empty
            // name, the three-letter "USA" and SI with no stations are all absent from the result.
            var client = Directory(_ => StubHandler.Text(
                "[{\"name\":\"de\",\"stationcount\":3},{\"name\":\"DE\",\"stationcount\":2},{\"name\":\"\",\"stationcount\":5}," +
                "{\"name\":\"USA\",\"stationcount\":4},{\"name\":\"SI\",\"stationcount\":0},{\"name\":\"at\",\"stationcount\":1}]"));

            var countries = await client.GetCountryCodesAsync(CancellationToken.None);

            Assert.Equal(new[] { "DE:5", "AT:1" }, countries.Select(c => c.Code + ":" + c.StationCount));
        }

        [Fact]
        public async Task SearchSendsItsFiltersAndDropsUnplayableStations()
        {
            Uri asked = null;
            var client = Directory(request =>
            {
                asked = request.RequestUri;
                return StubHandler.Text(
                    "[{\"stationuuid\":\"1\",\"name\":\"A\",\"url\":\"http://a.example/s\"}," +
                    "{\"stationuuid\":\"2\",\"name\":\"B\",\"url\":\"ftp://b.example/s\"}," +
                    "{\"stationuuid\":\"3\",\"name\":\"C\",\"url\":\"\",\"url_resolved\":\"https://c.example/r\"}]");
            });

            // The country code is sent in upper case, and the name is trimmed with its inner space
            // encoded as %20. Offset and limit go through unchanged.
            var stations = await client.SearchAsync("si", " Val 202 ", 60, 30, CancellationToken.None);

            Assert.Equal("/json/stations/search", asked.AbsolutePath);
            Assert.Contains("countrycode=SI", asked.Query);
            Assert.Contains("name=Val%20202", asked.Query);
            Assert.Contains("offset=60", asked.Query);
            Assert.Contains("limit=30", asked.Query);
            // The ftp URL drops station 2. Station 3 stays, because its blank url is backed by
            // url_resolved.
            Assert.Equal(new[] { "1", "3" }, stations.Select(s => s.Uuid));
        }

        [Fact]
        public async Task AFailingMirrorIsSkippedAndAllFailingIsAnError()
        {
            var hosts = new List<string>();
            var client = Directory(request =>
            {
                hosts.Add(request.RequestUri.Host);
                // Only the first request fails. The two distinct hosts checked below show that the
                // retry went to the other mirror.
                return hosts.Count == 1
                    ? StubHandler.Text("", HttpStatusCode.InternalServerError)
                    : StubHandler.Text("[{\"name\":\"SI\",\"stationcount\":7}]");
            });

            var countries = await client.GetCountryCodesAsync(CancellationToken.None);

            Assert.Equal("SI", Assert.Single(countries).Code);
            Assert.Equal(2, hosts.Distinct().Count());

            // Every mirror fails here, so the error reaches the caller.
            var broken = Directory(_ => StubHandler.Text("", HttpStatusCode.ServiceUnavailable));
            await Assert.ThrowsAsync<HttpRequestException>(() => broken.GetCountryCodesAsync(CancellationToken.None));
        }

        [Fact]
        public void PlayableUrlAndDisplayNameFallBack()
        {
            // The trimmed resolved URL is preferred over Url, and the name is trimmed.
            var resolved = new DirectoryStation { Name = "  Val 202 ", Url = "http://raw.example", UrlResolved = " https://resolved.example " };
            Assert.Equal("https://resolved.example", resolved.PlayableUrl);
            Assert.Equal("Val 202", resolved.DisplayName);

            // A blank resolved URL falls back to the trimmed Url. A blank name falls back to the
            // playable URL.
            var raw = new DirectoryStation { Name = " ", Url = " http://raw.example ", UrlResolved = "" };
            Assert.Equal("http://raw.example", raw.PlayableUrl);
            Assert.Equal("http://raw.example", raw.DisplayName);

            // Without any URL the result is an empty string, not null.
            Assert.Equal("", new DirectoryStation().PlayableUrl);
        }
    }
}
