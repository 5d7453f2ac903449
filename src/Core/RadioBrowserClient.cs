/*
 * Wraps the public Radio Browser directory API for country lists and station search.
 * GetServersAsync builds the mirror list once, under a lock: it asks the discovery endpoint, falls
 * back to the built-in names, then shuffles. Every request passes through GetJsonAsync. It starts
 * at the mirror that last answered and walks the list once, with its own timeout for each attempt.
 * The public methods then filter the deserialized rows, dropping nulls and unusable entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsalio.Core
{
    /// <summary>
    /// Thin client for the free Radio Browser directory. It discovers several live
    /// mirrors once and keeps using the last one that answered, retrying the rest
    /// on failure. Only the public, read-only endpoints are used.
    /// </summary>
    public sealed class RadioBrowserClient
    {
        // Used only when server discovery fails (offline at first launch).
        private static readonly string[] FallbackServers =
        {
            "de1.api.radio-browser.info",
            "de2.api.radio-browser.info",
            "fi1.api.radio-browser.info",
        };

        /// <summary>
        /// Stored as given. The class never disposes it, so its lifetime belongs to the caller.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// A single-slot semaphore, so only one caller at a time can run server discovery.
        /// </summary>
        private readonly SemaphoreSlim _serverLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until the first request. After that it is assigned once and never replaced, so the
        /// same shuffled order holds for the life of this client.
        /// </summary>
        private List<string> _servers;
        /// <summary>
        /// Index into _servers of the last mirror that answered. It starts at 0, so the first
        /// request tries the first shuffled entry.
        /// </summary>
        private int _current;

        public RadioBrowserClient(HttpClient http)
        {
            // No null check is done here; a null client fails only when the first request is sent.
            _http = http;
        }

        public async Task<List<CountryCode>> GetCountryCodesAsync(CancellationToken ct)
        {
            // A null response is treated as an empty list below.
            var raw = await GetJsonAsync<List<CountryCode>>("/json/countrycodes?hidebroken=true", ct).ConfigureAwait(false);
            // Aggregate defensively: one row per country, summing station counts, so
            // a duplicate 2-letter code can never trip "same key added twice".
            var safe = (raw ?? new List<CountryCode>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Code) && c.Code.Length == 2 && c.StationCount > 0)
                .GroupBy(c => c.Code.ToUpperInvariant())
                .Select(g => new CountryCode { Code = g.Key, StationCount = g.Sum(x => x.StationCount) });
            // Codes are uppercased before grouping, so "de" and "DE" merge into one row. For
            // example, counts 3 and 4 give a single DE row with 7.
            return safe.ToList();
        }

        public async Task<List<DirectoryStation>> SearchAsync(string countryCode, string name, int offset, int limit, CancellationToken ct)
        {
            // Results come back sorted by name, with entries the directory marks as broken
            // excluded.
            var query = new StringBuilder("/json/stations/search?hidebroken=true&order=name");
            if (!string.IsNullOrWhiteSpace(countryCode))
            {
                // A blank country code adds no filter, so the search spans every country.
                query.Append("&countrycode=").Append(Uri.EscapeDataString(countryCode.Trim().ToUpperInvariant()));
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name filter is trimmed and escaped but keeps its case.
                query.Append("&name=").Append(Uri.EscapeDataString(name.Trim()));
            }
            // Offset and limit are passed through unchecked for paging.
            query.Append("&offset=").Append(offset).Append("&limit=").Append(limit);

            // Filtering happens after paging, so a page can hold fewer than limit stations even
            // when more exist.
            var results = await GetJsonAsync<List<DirectoryStation>>(query.ToString(), ct).ConfigureAwait(false);
            // A station that cannot yield any playable http/s url is useless to list.
            return (results ?? new List<DirectoryStation>()).Where(s => s != null && IsHttpUrl(s.PlayableUrl)).ToList();
        }

        private static bool IsHttpUrl(string url)
        {
            // Null, relative or non-http(s) strings all give false.
            return Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
        }

        private async Task<T> GetJsonAsync<T>(string pathAndQuery, CancellationToken ct)
        {
            var servers = await GetServersAsync(ct).ConfigureAwait(false);
            Exception last = null;

            // Each mirror is tried at most once per call. With 3 servers and _current = 1, the
            // order is 1, 2, 0.
            for (int attempt = 0; attempt < servers.Count; attempt++)
            {
                // Snapshot one index per attempt: reading the shared _current twice
                // could land on two different servers in one attempt.
                int index = (_current + attempt) % servers.Count;
                // The path already starts with "/", so plain concatenation yields a well-formed
                // URL.
                string url = "https://" + servers[index] + pathAndQuery;
                try
                {
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // A 12-second limit per attempt, so one dead mirror cannot stall the whole
                        // loop.
                        linked.CancelAfter(TimeSpan.FromSeconds(12));
                        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                var result = Json.Deserialize<T>(stream);
                                // Set only after the body has deserialized, so the next call
                                // starts at this working mirror.
                                _current = index;
                                return result;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Rethrown only when the caller cancelled. A cancellation caused by the
                    // 12-second timeout falls through to the next catch and moves on to the next
                    // mirror.
                    throw;
                }
                catch (Exception ex)
                {
                    // HTTP status errors, timeouts and JSON failures are all kept so the loop can
                    // try the next mirror.
                    last = ex;
                }
            }
            // Reached only after every mirror has failed. The last failure is attached as the
            // inner exception.
            throw new HttpRequestException("Radio Browser is not reachable.", last);
        }

        private async Task<List<string>> GetServersAsync(CancellationToken ct)
        {
            // Fast path without the lock once the list exists.
            if (_servers != null)
            {
                return _servers;
            }
            await _serverLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked again inside the lock, because another caller may have finished
                // discovery while this one waited.
                if (_servers != null)
                {
                    return _servers;
                }
                List<string> discovered = null;
                try
                {
                    var url = "https://all.api.radio-browser.info/json/servers";
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Discovery gets its own, shorter 8-second limit.
                        linked.CancelAfter(TimeSpan.FromSeconds(8));
                        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                var entries = Json.Deserialize<List<ServerEntry>>(stream);
                                // Names are trimmed, lowercased and deduplicated, so case variants
                                // of one host count once.
                                discovered = (entries ?? new List<ServerEntry>())
                                    .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name))
                                    .Select(s => s.Name.Trim().ToLowerInvariant())
                                    .Distinct()
                                    .ToList();
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Any failure other than caller cancellation is swallowed, and the fallback
                    // list takes over.
                    discovered = null;
                }

                if (discovered == null || discovered.Count == 0)
                {
                    // An empty discovery answer is handled the same as a failed one.
                    discovered = FallbackServers.ToList();
                }
                // Shuffle so concurrent users do not all hammer the same mirror.
                var rnd = new Random();
                // Each element gets a random sort key, which gives a per-client random order.
                _servers = discovered.OrderBy(_ => rnd.Next()).ToList();
                return _servers;
            }
            finally
            {
                // Released in finally so a thrown exception cannot leave the semaphore held.
                _serverLock.Release();
            }
        }
    }
}
