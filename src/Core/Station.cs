/*
 * Represents one station as a bindable, serializable record. Id, name, url, favorite and
 * directoryId go through the data contract. IsCurrent and IsPlaying are runtime-only flags that
 * are ignored by serialization. Name, Favorite, IsCurrent and IsPlaying raise PropertyChanged only
 * when the value actually changes. Id, Url and DirectoryId are plain properties and raise no
 * notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Lorsalio.Core
{
    [DataContract]
    public sealed class Station : INotifyPropertyChanged
    {
        private string _name;
        private bool _favorite;
        private bool _isCurrent;
        private bool _isPlaying;

        public Station()
        {
            // Each construction gets a fresh 32-hex-digit id ("N" format has no hyphens).
            Id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Chains to the parameterless constructor so an Id is always assigned. The name goes to
        /// the field directly, so no change event fires.
        /// </summary>
        public Station(string name, string url, string directoryId = null) : this()
        {
            _name = name;
            Url = url;
            DirectoryId = directoryId;
        }

        // Every member has an explicit Order/Name so the data-contract layout is
        // defined by the attributes, not by compiler-generated declaration order.
        [DataMember(Name = "id", Order = 0)]
        public string Id { get; set; }

        [DataMember(Name = "name", Order = 1)]
        public string Name
        {
            get => _name;
            // The equality guard means that assigning the same value raises no event.
            set { if (_name != value) { _name = value; OnChanged(); } }
        }

        [DataMember(Name = "url", Order = 2)]
        public string Url { get; set; }

        [DataMember(Name = "favorite", Order = 3)]
        public bool Favorite
        {
            get => _favorite;
            set { if (_favorite != value) { _favorite = value; OnChanged(); } }
        }

        // Tie back to the directory entry when this station came from search.
        [DataMember(Name = "directoryId", Order = 4, EmitDefaultValue = false)]
        public string DirectoryId { get; set; }

        /// <summary>
        /// Not serialized, so the flag is false again after the station is reloaded.
        /// </summary>
        [IgnoreDataMember]
        public bool IsCurrent
        {
            get => _isCurrent;
            set { if (_isCurrent != value) { _isCurrent = value; OnChanged(); } }
        }

        [IgnoreDataMember]
        public bool IsPlaying
        {
            get => _isPlaying;
            set { if (_isPlaying != value) { _isPlaying = value; OnChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnChanged([CallerMemberName] string property = null)
        {
            // CallerMemberName fills in the setter's property name; setting Favorite, for example,
            // raises "Favorite".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        public override string ToString()
        {
            // Returns Name as is, which may be null.
            return Name;
        }
    }
}
