/*
 * Declares data-contract types whose DataMember names bind JSON keys to properties: country
 * entries with a station count, station records, and a server entry holding only a name.
 * DirectoryStation derives a usable stream address and label from its raw fields.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace Lorsalio.Core {
    [System.Runtime.Serialization.DataContract]
    public sealed class CountryCode {
        [System.Runtime.Serialization.DataMember(Name = "name")]
        public string Code { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "stationcount")]
        public int StationCount { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class DirectoryStation {
        [System.Runtime.Serialization.DataMember(Name = "stationuuid")]
        public string Uuid { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "name")]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "url")]
        public string Url { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "url_resolved")]
        public string UrlResolved { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "codec")]
        public string Codec { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "countrycode")]
        public string CountryCode { get; set; }

        public string PlayableUrl {
            get {
                // A blank or whitespace-only UrlResolved falls back to Url, and a null Url gives
                // an empty string; e.g. UrlResolved "  " with Url " abc " yields "abc".
                return string.IsNullOrWhiteSpace(UrlResolved) ? (Url ?? "").Trim() : UrlResolved.Trim();
            }
        }

        public string DisplayName {
            get {
                // A blank Name shows the stream address instead, so the label is empty only when
                // both URL fields are blank too.
                return string.IsNullOrWhiteSpace(Name) ? PlayableUrl : Name.Trim();
            }
        }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class ServerEntry { [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; } }
}
