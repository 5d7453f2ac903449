/*
 * Exposes localized strings to data binding and wraps station and country data as list rows. Texts
 * is a single shared instance: its indexer reads each string from Core.Loc on every get, and it
 * raises one change notification whenever the language changes. Observable gives row types a
 * shared change-notification helper. DirectoryItem adds an added flag and a tooltip text that
 * follows that flag.
 */
namespace Lorsalio
{
    public sealed class Texts : System.ComponentModel.INotifyPropertyChanged
    {
        public static Texts Instance { get; } = new Texts();
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        Texts()
        {
            Core.Loc.LanguageChanged += (s, e) =>
            {
                var h = PropertyChanged;
                // "Item[]" is the property name bindings use for an indexer, so one notification
                // refreshes every key bound through Texts at once.
                if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            };
        }
        public string this[string key] { get { return Core.Loc.T(key); } }
    }

    public abstract class Observable : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string property = null)
        {
            var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }
    }

    public sealed class DirectoryItem : Observable
    {
        bool _isAdded;
        public DirectoryItem(Core.DirectoryStation source, bool isAdded)
        {
            Source = source; _isAdded = isAdded;
        }
        public Core.DirectoryStation Source { get; private set; }
        public string Name { get { return Source.DisplayName; } }
        public string Detail
        {
            get
            {
                // The codec is trimmed and upper-cased, and it is blank when missing or "UNKNOWN";
                // for example " mp3 " becomes "MP3".
                return !string.IsNullOrWhiteSpace(Source.Codec) && Source.Codec.Trim().ToUpperInvariant() != "UNKNOWN"
                    ? Source.Codec.Trim().ToUpperInvariant() : "";
            }
        }
        public bool IsAdded
        {
            get { return _isAdded; }
            // AddTip is derived from IsAdded, so its change is announced as well; setting the same
            // value returns before any notification.
            set { if (_isAdded == value) return; _isAdded = value; OnChanged(); OnChanged("AddTip"); }
        }
        public string AddTip { get { return IsAdded ? Core.Loc.T("AlreadyAdded") : Core.Loc.T("AddToList"); } }
        /// <summary>
        /// AddTip reads Core.Loc on each get, so re-raising it is enough to show the text in a new
        /// language.
        /// </summary>
        public void RefreshTexts() { OnChanged("AddTip"); }
    }

    public sealed class CountryItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Count { get; set; }
        public bool IsSelected { get; set; }
    }
}
