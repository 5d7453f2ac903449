using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Lorsalio.Core
{
    /// <summary>
    /// Everything the app remembers between runs, kept as settings.json in the app's folder.
    /// </summary>
    [DataContract]
    public sealed class AppSettings
    {
        public AppSettings()
        {
            SetDefaults();
        }

        [DataMember(Name = "stations", Order = 0)]
        public List<Station> Stations { get; set; }

        /// <summary>0 to 1.</summary>
        [DataMember(Name = "volume", Order = 1)]
        public double Volume { get; set; }

        [DataMember(Name = "lastStationId", Order = 2, EmitDefaultValue = false)]
        public string LastStationId { get; set; }

        [DataMember(Name = "lastCountry", Order = 3, EmitDefaultValue = false)]
        public string LastCountry { get; set; }

        /// <summary>"auto", "sl", "en" or "de".</summary>
        [DataMember(Name = "language", Order = 4)]
        public string Language { get; set; }

        [DataMember(Name = "trayHintDismissed", Order = 5)]
        public bool TrayHintDismissed { get; set; }

        [DataMember(Name = "dismissedUpdateVersion", Order = 6, EmitDefaultValue = false)]
        public string DismissedUpdateVersion { get; set; }

        /// <summary>UTC time of the last update check in the "o" format.</summary>
        [DataMember(Name = "lastUpdateCheck", Order = 7, EmitDefaultValue = false)]
        public string LastUpdateCheck { get; set; }

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings Load(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Json.Deserialize<AppSettings>(stream) ?? new AppSettings();
                }
            }
            catch (Exception)
            {
                return new AppSettings();
            }
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                Json.Serialize(stream, this);
            }
        }

        /// <summary>
        /// Deserialisation runs no constructor, so members missing from an older file keep these
        /// defaults rather than zero.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        private void SetDefaults()
        {
            Stations = new List<Station>();
            Volume = 1;
            Language = "auto";
        }
    }
}
