using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsalio.Core
{
    /// <summary>
    /// The feed read from <see cref="UpdateCheck.FeedUrl"/>: a plain JSON object
    /// with one <c>windows</c> release entry and optional notes.
    /// </summary>
    [DataContract]
    public sealed class UpdateFeed
    {
        [DataMember(Name = "windows")]
        public UpdatePlatform Windows { get; set; }

        [DataMember(Name = "notes")]
        public string Notes { get; set; }
    }

    [DataContract]
    public sealed class UpdatePlatform
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }
        [DataMember(Name = "url")]
        public string Url { get; set; }
        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }
    }

    public sealed class UpdateInfo
    {
        public string Version { get; set; }
        public Uri Url { get; set; }
        /// <summary>SHA-256 of the download, hex, lower case (64 chars).</summary>
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }

    public static class UpdateCheck
    {
        public const string FeedUrl = "https://download.lorsalio.com/version.json";

        /// <summary>
        /// Orders version strings ("MAJOR.MINOR.PATCH", no pre-release support).
        /// Numeric parts are compared numerically, so "1.10.0" > "1.9.0". A leading
        /// "v" is ignored, so "v1.2.3" and "1.2.3" compare equal.
        /// </summary>
        public static int Compare(string a, string b)
        {
            // Missing parts count as zero, so "1.2" equals "1.2.0".
            int[] x = Parts(a);
            int[] y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int left = i < x.Length ? x[i] : 0;
                int right = i < y.Length ? y[i] : 0;
                if (left != right)
                {
                    return left.CompareTo(right);
                }
            }
            return 0;
        }

        private static int[] Parts(string v)
        {
            return (v ?? "").Trim().TrimStart('v', 'V').Split('.').Select(p =>
            {
                int n;
                // Only leading digits count, so "3-beta" reads as 3 and a part with no digits
                // reads as 0.
                return int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0;
            }).ToArray();
        }

        /// <summary>
        /// Only our own domain may be downloaded, and only over HTTPS.
        /// </summary>
        public static bool IsTrustedDownload(Uri url)
        {
            if (url == null || url.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            string host = url.Host.ToLowerInvariant();
            // Only the domain itself or its subdomains match; a host like "evillorsalio.com" does
            // not end with ".lorsalio.com".
            return host.Equals("lorsalio.com", StringComparison.Ordinal) ||
                   host.EndsWith(".lorsalio.com", StringComparison.Ordinal);
        }

        /// <summary>
        /// Pure rule: a valid, newer, trusted release — or null. Garbage JSON,
        /// a version that is not newer, a foreign/non-HTTPS URL, and a missing or
        /// non-hex sha256 are all quietly ignored.
        /// </summary>
        public static UpdateInfo ParseIfNewer(string json, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            UpdateFeed feed;
            try
            {
                feed = Json.Deserialize<UpdateFeed>(json);
            }
            catch (Exception)
            {
                return null;
            }
            if (feed == null || feed.Windows == null || string.IsNullOrWhiteSpace(feed.Windows.Version))
            {
                return null;
            }
            // An equal version is not an update; only a strictly newer one continues.
            if (Compare(feed.Windows.Version, currentVersion) <= 0)
            {
                return null;
            }
            Uri url;
            if (!Uri.TryCreate((feed.Windows.Url ?? "").Trim(), UriKind.Absolute, out url) || !IsTrustedDownload(url))
            {
                return null;
            }
            // The hash is kept lower case to match Sha256Hex output.
            string sha = (feed.Windows.Sha256 ?? "").Trim().ToLowerInvariant();
            // A SHA-256 hash is 32 bytes, which is exactly 64 hex characters.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            {
                return null;
            }
            return new UpdateInfo { Version = feed.Windows.Version.Trim(), Url = url, Sha256 = sha, Notes = string.IsNullOrWhiteSpace(feed.Notes) ? null : feed.Notes.Trim() };
        }

        public static async Task<UpdateInfo> FetchAsync(HttpClient http, string currentVersion, CancellationToken ct)
        {
            // The tick count makes each feed URL unique so intermediate caches cannot serve an old
            // copy.
            string url = FeedUrl + "?t=" + DateTime.UtcNow.Ticks;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Bypass caches so a fresh feed is always read.
                linked.CancelAfter(TimeSpan.FromSeconds(15));
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (var resp = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Strips a byte order mark the server may send, which would otherwise break
                    // the JSON parse.
                    return ParseIfNewer(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), currentVersion);
                }
            }
        }

        public static string Sha256Hex(System.IO.Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Two lower-case hex digits per byte, 64 characters in all, in the same form as
                // UpdateInfo.Sha256.
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
