/*
 * Maps string keys to UI text in one of three languages and keeps the current language as static
 * state shared by the whole process. Apply turns a saved setting into a language code through
 * Resolve, stores it and raises LanguageChanged only when the code actually differs, so listeners
 * can re-read their labels. T looks a key up and picks the array slot for the current language. F
 * passes that text to string.Format for the keys whose text carries a {0} placeholder. The public
 * constants name the keys so callers need not repeat string literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lorsalio.Core {
    /// <summary>Localized UI strings in English, Slovenian and German. Without an
    /// explicit choice the app follows the Windows UI culture and falls back to English.</summary>
    public static class Loc {
        /// <summary>
        /// Each constant's value equals its own name and matches a key in Strings; renaming only
        /// one side makes T return the bare key as the visible text. Being const, these values are
        /// copied into callers at compile time, so using them does not run the static initializer
        /// of Loc.
        /// </summary>
        public const string Back = "Back";
        /// <summary>
        /// YourData, Connections, RemovingData, Sources and HelpContact are headings, each followed
        /// by a *Text key that holds the paragraph under it.
        /// </summary>
        public const string PrivacyHelp = "PrivacyHelp";
        public const string YourData = "YourData";
        public const string YourDataText = "YourDataText";
        public const string Connections = "Connections";
        public const string ConnectionsText = "ConnectionsText";
        /// <summary>
        /// RemovingDataText quotes the Pause and Quit labels by their text in every language, so
        /// changing either of those texts means changing this paragraph to match.
        /// </summary>
        public const string RemovingData = "RemovingData";
        public const string RemovingDataText = "RemovingDataText";
        public const string Sources = "Sources";
        public const string SourcesText = "SourcesText";
        public const string HelpContact = "HelpContact";
        public const string HelpText = "HelpText";
        public const string EmailSupport = "EmailSupport";
        public const string OnlinePrivacy = "OnlinePrivacy";
        public const string BackToStations = "BackToStations";
        /// <summary>
        /// The keys from here to AddToList carry no placeholders and go through T, not F.
        /// </summary>
        public const string FindStation = "FindStation";
        public const string LoadingCountries = "LoadingCountries";
        public const string Country = "Country";
        public const string StationName = "StationName";
        public const string ClearSearch = "ClearSearch";
        public const string ShowMore = "ShowMore";
        public const string NoResults = "NoResults";
        public const string TryAgain = "TryAgain";
        public const string AlreadyAdded = "AlreadyAdded";
        public const string AddToList = "AddToList";
        /// <summary>
        /// PasteLinkEllipsis differs from PasteLink only by the trailing ellipsis in its text, in
        /// all three languages.
        /// </summary>
        public const string PasteLinkEllipsis = "PasteLinkEllipsis";
        public const string LaunchAtLogin = "LaunchAtLogin";
        public const string AllowInSettings = "AllowInSettings";
        public const string Quit = "Quit";
        public const string Options = "Options";
        public const string Pause = "Pause";
        public const string Play = "Play";
        public const string Volume = "Volume";
        public const string Dismiss = "Dismiss";
        public const string EmptyHint = "EmptyHint";
        public const string PasteLink = "PasteLink";
        public const string FindByCountry = "FindByCountry";
        public const string DirectStreamUrl = "DirectStreamUrl";
        public const string PasteFromClipboard = "PasteFromClipboard";
        public const string NameOptional = "NameOptional";
        /// <summary>
        /// StreamHint, NotAudio and PlaybackError all name the same three formats, MP3, AAC and
        /// HLS, in every language, so a change to the supported formats means editing all nine
        /// texts.
        /// </summary>
        public const string StreamHint = "StreamHint";
        public const string AddStation = "AddStation";
        /// <summary>
        /// HelpText names these two tabs by their text (Directory and Link, Imenik and Povezava,
        /// Verzeichnis and Link), so renaming a tab means changing HelpText in the same language.
        /// </summary>
        public const string TabDirectory = "TabDirectory";
        public const string TabLink = "TabLink";
        public const string IsWebpage = "IsWebpage";
        public const string OpenInBrowser = "OpenInBrowser";
        public const string Cancel = "Cancel";
        public const string SaveAndPlay = "SaveAndPlay";
        public const string EnterStreamUrl = "EnterStreamUrl";
        public const string NotAudio = "NotAudio";
        public const string Checking = "Checking";
        public const string DragToReorder = "DragToReorder";
        public const string RemoveFavorite = "RemoveFavorite";
        public const string AddFavorite = "AddFavorite";
        /// <summary>
        /// RemoveStation is the generic label; StationRemove further down names the station through
        /// F, and StationPlay and StationAdd pair with Play and AddToList in the same way.
        /// </summary>
        public const string RemoveStation = "RemoveStation";
        public const string MoveUp = "MoveUp";
        public const string MoveDown = "MoveDown";
        public const string CopyLink = "CopyLink";
        public const string ChooseStation = "ChooseStation";
        public const string ConnectionFailed = "ConnectionFailed";
        public const string Connecting = "Connecting";
        public const string Playing = "Playing";
        public const string Ready = "Ready";
        public const string PlaybackError = "PlaybackError";
        public const string MyStation = "MyStation";
        public const string NoCountries = "NoCountries";
        public const string CountriesFailed = "CountriesFailed";
        public const string StationsFailed = "StationsFailed";
        /// <summary>
        /// From ResultsCount to LoginError each text carries a {0} placeholder, so these keys go
        /// through F; passed to T they show the braces literally. Example: F(ResultsCount, 12) with
        /// the language sl gives "Prikazanih: 12".
        /// </summary>
        public const string ResultsCount = "ResultsCount";
        public const string StationAdded = "StationAdded";
        public const string StationAdd = "StationAdd";
        public const string VolumePercent = "VolumePercent";
        public const string StationPlay = "StationPlay";
        public const string StationRemove = "StationRemove";
        public const string LoginError = "LoginError";
        /// <summary>
        /// Any setting other than exactly sl, en or de makes Resolve follow the Windows UI culture,
        /// which is the case the Automatic text describes.
        /// </summary>
        public const string AppLanguage = "AppLanguage";
        public const string Automatic = "Automatic";
        public const string OpenApp = "OpenApp";
        /// <summary>
        /// TrayTip and TrayHintText both show the hidden-icons arrow as (^); the symbol is the same
        /// in all three languages and should stay that way.
        /// </summary>
        public const string TrayTipTitle = "TrayTipTitle";
        public const string TrayTip = "TrayTip";
        public const string Favorites = "Favorites";
        public const string TrayHintText = "TrayHintText";
        public const string MediaPackMissing = "MediaPackMissing";
        /// <summary>
        /// Among the update keys only UpdateAvailable, UpdateDownloading and UpToDate carry {0} and
        /// need F. UpdateDownloading puts a literal percent sign after the number; e.g.
        /// F(UpdateDownloading, 40) in en gives "Downloading the update… 40 %".
        /// </summary>
        public const string UpdateAvailable = "UpdateAvailable";
        public const string UpdateNow = "UpdateNow";
        public const string UpdateDownloading = "UpdateDownloading";
        public const string UpToDate = "UpToDate";
        public const string UpdateFailed = "UpdateFailed";
        public const string UpdateCheckFailed = "UpdateCheckFailed";
        public const string UpdateCancelled = "UpdateCancelled";
        public const string CheckForUpdates = "CheckForUpdates";
        public const string CheckingUpdates = "CheckingUpdates";
        /// <summary>
        /// ContactSupport has the same Slovenian and German text as EmailSupport plus a trailing
        /// ellipsis; only the English wording differs.
        /// </summary>
        public const string ContactSupport = "ContactSupport";
        public const string UpdateTipText = "UpdateTipText";
        public const string TrayHintButton = "TrayHintButton";

        /// <summary>
        /// Raised only by Apply, after _language has changed, with a null sender and
        /// EventArgs.Empty; handlers read Language or call T again to refresh. Because the event is
        /// static, each subscriber stays reachable until it unsubscribes.
        /// </summary>
        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Always one of sl, en or de: the backing field starts as en and is only ever assigned the
        /// result of Resolve.
        /// </summary>
        public static string Language {
            get { return _language; }
        }

        /// <summary>Resolves the language setting and notifies listeners on change.</summary>
        public static void Apply(string setting) {
            // Example: with the UI culture sl-SI, Apply(null) resolves to sl. If sl is already
            // current nothing happens; otherwise the code is stored and listeners run.
            string lang = Resolve(setting);
            // Returning early on an unchanged code means that a call resolving to en while the
            // initial en is still in place raises no event and redraws nothing.
            if (lang == _language) return;
            // The code is stored before the event fires, so handlers that call T already get the
            // new language.
            _language = lang;
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot leave a null to invoke.
            EventHandler handler = LanguageChanged;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Explicit codes pass through unchanged, and the match is case-sensitive, so DE or Sl
        /// falls through to the culture branch, as do null, an empty string and any other value.
        /// </summary>
        public static string Resolve(string setting) {
            if (setting == "sl" || setting == "en" || setting == "de") return setting; // explicit user choice
            // Takes the two-letter code of the UI culture, e.g. de for de-AT or sl for sl-SI; the
            // regional part is dropped, so every German or Slovenian variant maps to one code.
            string iso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Every other language, e.g. fr from fr-FR, falls back to en, because Strings holds
            // only three texts per key.
            return iso == "sl" || iso == "de" ? iso : "en";
        }
        /// <summary>
        /// Looks the key up in Strings and returns the array slot for _language: index 0 for
        /// English, 1 for Slovenian and 2 for German.
        /// </summary>
        public static string T(string key) {
            string[] t;
            // An unknown key, such as a misspelled literal, comes back unchanged as the display
            // text rather than throwing; a null key makes TryGetValue throw ArgumentNullException.
            if (!Strings.TryGetValue(key, out t)) return key;
            // Each array must hold three entries in this order, since sl and de read positions 1
            // and 2 directly.
            switch (_language) {
                case "sl": return t[1];
                case "de": return t[2];
                // default serves en; it would also catch any other value, though _language only
                // ever holds one of the three codes.
                default: return t[0];
            }
        }
        /// <summary>Localized string with a {0} placeholder.</summary>
        public static string F(string key, object arg) {
            // Numbers are formatted with CurrentCulture, not with the chosen app language, so with
            // the app set to de on an English Windows a decimal argument uses the English
            // separator. An integer such as F(VolumePercent, 75) in de gives "75 Prozent". A text
            // without {0} is returned with arg ignored, an unknown key returns the key itself, and
            // unbalanced braces in a text make string.Format throw FormatException.
            return string.Format(CultureInfo.CurrentCulture, T(key), arg);
        }

        /// <summary>
        /// Returns the dictionary's own key collection rather than a copy, and its enumeration
        /// order is not promised to be sorted. Strings is filled by a collection initializer that
        /// calls Add, so a duplicate key throws while the type initializes and leaves Loc unusable.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Strings.Keys; } }

        /// <summary>
        /// Starts at en, so text read before the first Apply call is English whatever the Windows
        /// culture.
        /// </summary>
        private static string _language = "en";

        // English, Slovenian, German.
        private static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]> {
            { "Back", new [] { "Back", "Nazaj", "Zurück" } },
            { "PrivacyHelp", new [] { "Privacy & Help", "Zasebnost in pomoč", "Datenschutz & Hilfe" } },
            { "YourData", new [] { "Your data", "Tvoji podatki", "Deine Daten" } },
            { "YourDataText", new [] { "Stations, favorites, order and volume are saved on this PC. The app has no user accounts, advertising SDKs, analytics or developer-operated data collection server. It reads the clipboard only when you press the paste button.", "Postaje, priljubljene, vrstni red in glasnost se shranijo na tem računalniku. Aplikacija nima uporabniškega računa, oglasnih SDK-jev, analitike ali lastnega strežnika za zbiranje podatkov. Odložišče prebere le ob pritisku gumba za lepljenje.", "Sender, Favoriten, Reihenfolge und Lautstärke werden auf diesem PC gespeichert. Die App hat keine Benutzerkonten, Werbe-SDKs, Analysewerkzeuge oder eigenen Server zur Datenerfassung. Sie liest die Zwischenablage nur beim Drücken der Einfügen-Taste." } },
            { "Connections", new [] { "Connections to other providers", "Povezave z drugimi ponudniki", "Verbindungen zu anderen Anbietern" } },
            { "ConnectionsText", new [] { "Search sends the selected country and search text to Radio Browser. When you listen, your PC connects directly to the stream provider. These providers receive your IP address and request data and may log them under their own policies. The app does not record or export broadcasts. The version downloaded from lorsalio.com checks lorsalio.com once a day for updates; only the usual request data (such as your IP address) is sent.", "Iskanje pošlje izbrano državo in iskalni niz imeniku Radio Browser. Ob poslušanju se računalnik neposredno poveže s ponudnikom streama. Ti ponudniki prejmejo IP-naslov in podatke omrežne zahteve ter jih lahko beležijo po svojih pravilih. Aplikacija ne snema in ne izvaža oddaj. Različica s strani lorsalio.com enkrat na dan preveri posodobitve na lorsalio.com; pri tem se pošljejo le običajni podatki zahteve (npr. IP-naslov).", "Die Suche sendet das ausgewählte Land und den Suchtext an Radio Browser. Beim Hören verbindet sich dein PC direkt mit dem Stream-Anbieter. Diese Anbieter erhalten deine IP-Adresse und Anfragedaten und können sie nach ihren eigenen Regeln protokollieren. Die App zeichnet keine Sendungen auf und exportiert sie nicht. Die Version von lorsalio.com sucht einmal täglich auf lorsalio.com nach Updates; dabei werden nur übliche Anfragedaten (z. B. die IP-Adresse) gesendet." } },
            { "RemovingData", new [] { "Removing data", "Odstranitev podatkov", "Daten entfernen" } },
            { "RemovingDataText", new [] { "Remove saved stations using ⊖. Removing the station currently playing stops playback. Use Pause or Quit Lorsalio to disconnect. Uninstalling Lorsalio removes all of its data from this PC.", "Shranjene postaje odstraniš z gumbom ⊖. Ob odstranitvi trenutno predvajane postaje se predvajanje ustavi. Za prekinitev povezave uporabi Premor ali Zapri Lorsalio. Ob odstranitvi aplikacije se z računalnika izbrišejo vsi njeni podatki.", "Entferne gespeicherte Sender mit ⊖. Wenn du den gerade laufenden Sender entfernst, wird die Wiedergabe beendet. Verwende Pause oder Lorsalio beenden, um die Verbindung zu trennen. Beim Deinstallieren werden alle Daten von Lorsalio von diesem PC entfernt." } },
            { "Sources", new [] { "Sources and content", "Viri in vsebine", "Quellen und Inhalte" } },
            { "SourcesText", new [] { "The directory is provided by Radio Browser; its data is public domain. Stations are independent providers. A directory listing does not imply a partnership with this app. Use links you are authorized to use. Remove unavailable stations or try again later.", "Imenik zagotavlja Radio Browser; podatki so v javni domeni. Postaje so neodvisni ponudniki. Vnos v imeniku ne pomeni njihovega partnerstva s to aplikacijo. Uporabljaj povezave, za katere imaš dovoljenje. Nedosegljive postaje lahko odstraniš ali poskusiš pozneje.", "Das Verzeichnis stammt von Radio Browser; seine Daten sind gemeinfrei. Sender sind unabhängige Anbieter. Ein Eintrag bedeutet keine Partnerschaft mit dieser App. Verwende Links, zu deren Nutzung du berechtigt bist. Entferne nicht erreichbare Sender oder versuche es später erneut." } },
            { "HelpContact", new [] { "Help and contact", "Pomoč in kontakt", "Hilfe und Kontakt" } },
            { "HelpText", new [] { "Lorsalio lives in the system tray, next to the clock. Use + to add a station: pick a country in Directory, or paste your own stream under Link. Drag the three-line handle to move a station; use ⊖ to remove it.", "Lorsalio živi v sistemski vrstici ob uri. Z gumbom + dodaš postajo: v Imeniku izberi državo, pod Povezava pa prilepi svoj stream. Tri črtice premaknejo postajo, gumb ⊖ jo odstrani.", "Lorsalio befindet sich im Infobereich der Taskleiste neben der Uhr. Mit + fügst du einen Sender hinzu: Wähle im Verzeichnis ein Land oder füge unter Link deinen eigenen Stream ein. Ziehe den Griff mit den drei Linien, um einen Sender zu verschieben; mit ⊖ entfernst du ihn." } },
            { "EmailSupport", new [] { "Email support", "Piši podpori", "Support kontaktieren" } },
            { "OnlinePrivacy", new [] { "Online privacy policy", "Politika zasebnosti na spletu", "Datenschutzerklärung im Web" } },
            { "BackToStations", new [] { "Back to my stations", "Nazaj na moje postaje", "Zurück zu meinen Sendern" } },
            { "FindStation", new [] { "Find a station", "Poišči radio", "Sender suchen" } },
            { "LoadingCountries", new [] { "Loading countries…", "Nalagam države …", "Länder werden geladen …" } },
            { "Country", new [] { "Country", "Država", "Land" } },
            { "StationName", new [] { "Station name", "Ime postaje", "Sendername" } },
            { "ClearSearch", new [] { "Clear search", "Počisti iskanje", "Suche löschen" } },
            { "ShowMore", new [] { "Show more stations", "Prikaži več postaj", "Weitere Sender anzeigen" } },
            { "NoResults", new [] { "No results. Try another name or country.", "Ni zadetkov. Poskusi drugo ime ali državo.", "Keine Ergebnisse. Versuche einen anderen Namen oder ein anderes Land." } },
            { "TryAgain", new [] { "Try again", "Poskusi znova", "Erneut versuchen" } },
            { "AlreadyAdded", new [] { "Already in your list", "Že na tvojem seznamu", "Bereits in deiner Liste" } },
            { "AddToList", new [] { "Add to my list", "Dodaj na moj seznam", "Zu meiner Liste hinzufügen" } },
            { "PasteLinkEllipsis", new [] { "Paste a link…", "Prilepi povezavo …", "Link einfügen …" } },
            { "LaunchAtLogin", new [] { "Launch at login", "Zaženi ob prijavi", "Bei Anmeldung starten" } },
            { "AllowInSettings", new [] { "Allow in Windows Settings…", "Dovoli v nastavitvah sistema Windows …", "In den Windows-Einstellungen erlauben …" } },
            { "Quit", new [] { "Quit Lorsalio", "Zapri Lorsalio", "Lorsalio beenden" } },
            { "Options", new [] { "Options", "Možnosti", "Optionen" } },
            { "Pause", new [] { "Pause", "Premor", "Pause" } },
            { "Play", new [] { "Play", "Predvajaj", "Wiedergabe" } },
            { "Volume", new [] { "Volume", "Glasnost", "Lautstärke" } },
            { "Dismiss", new [] { "Dismiss message", "Skrij obvestilo", "Meldung schließen" } },
            { "EmptyHint", new [] { "Add a station using + below.", "Dodaj postajo z gumbom + spodaj.", "Füge unten mit + einen Sender hinzu." } },
            { "PasteLink", new [] { "Paste a link", "Prilepi povezavo", "Link einfügen" } },
            { "FindByCountry", new [] { "Find stations by country", "Poišči postaje po državi", "Sender nach Land suchen" } },
            { "DirectStreamUrl", new [] { "Direct stream URL", "Neposredna povezava do streama", "Direkte Stream-URL" } },
            { "PasteFromClipboard", new [] { "Paste from clipboard", "Prilepi iz odložišča", "Aus Zwischenablage einfügen" } },
            { "NameOptional", new [] { "Name (optional)", "Ime (neobvezno)", "Name (optional)" } },
            { "StreamHint", new [] { "MP3, AAC or HLS. Use a link the provider permits in other players.", "MP3, AAC ali HLS. Dodaj povezavo, ki jo ponudnik dovoljuje uporabljati v drugih predvajalnikih.", "MP3, AAC oder HLS. Verwende einen Link, den der Anbieter für andere Player freigibt." } },
            { "IsWebpage", new [] { "This is a webpage. You can open it in your browser.", "To je spletna stran. Odpreš jo lahko v svojem brskalniku.", "Dies ist eine Webseite. Du kannst sie im Browser öffnen." } },
            { "OpenInBrowser", new [] { "Open in browser", "Odpri v brskalniku", "Im Browser öffnen" } },
            { "Cancel", new [] { "Cancel", "Prekliči", "Abbrechen" } },
            { "SaveAndPlay", new [] { "Save and play", "Shrani in predvajaj", "Speichern und abspielen" } },
            { "EnterStreamUrl", new [] { "Enter a direct audio stream URL.", "Vnesi neposredno povezavo do zvočnega streama.", "Gib eine direkte Audio-Stream-URL ein." } },
            { "NotAudio", new [] { "This link doesn't lead to an audio stream. Use a direct MP3, AAC or HLS stream.", "Ta povezava ne vodi do zvočnega streama. Uporabi neposreden MP3, AAC ali HLS stream.", "Dieser Link führt nicht zu einem Audio-Stream. Verwende einen direkten MP3-, AAC- oder HLS-Stream." } },
            { "Checking", new [] { "Checking link…", "Preverjam povezavo …", "Link wird geprüft …" } },
            { "DragToReorder", new [] { "Drag to reorder", "Primi in povleci za spremembo vrstnega reda", "Zum Sortieren ziehen" } },
            { "RemoveFavorite", new [] { "Remove from favorites", "Odstrani iz priljubljenih", "Aus Favoriten entfernen" } },
            { "AddFavorite", new [] { "Add to favorites", "Dodaj med priljubljene", "Zu Favoriten hinzufügen" } },
            { "RemoveStation", new [] { "Remove station", "Odstrani postajo", "Sender entfernen" } },
            { "MoveUp", new [] { "Move up", "Premakni višje", "Nach oben verschieben" } },
            { "MoveDown", new [] { "Move down", "Premakni nižje", "Nach unten verschieben" } },
            { "CopyLink", new [] { "Copy link", "Kopiraj povezavo", "Link kopieren" } },
            { "ChooseStation", new [] { "Choose a station", "Izberi postajo", "Sender auswählen" } },
            { "ConnectionFailed", new [] { "Connection failed", "Povezava ni uspela", "Verbindung fehlgeschlagen" } },
            { "Connecting", new [] { "Connecting…", "Povezovanje …", "Verbindung wird hergestellt …" } },
            { "Playing", new [] { "Playing", "Predvajanje", "Wiedergabe läuft" } },
            { "Ready", new [] { "Ready to listen", "Pripravljeno za poslušanje", "Bereit zum Hören" } },
            { "PlaybackError", new [] { "Unable to play audio. Check your connection and use a direct MP3, AAC or HLS stream.", "Zvoka ni mogoče predvajati. Preveri povezavo in uporabi neposreden MP3, AAC ali HLS stream.", "Audio kann nicht abgespielt werden. Prüfe deine Verbindung und verwende einen direkten MP3-, AAC- oder HLS-Stream." } },
            { "MyStation", new [] { "My station", "Moja postaja", "Mein Sender" } },
            { "NoCountries", new [] { "The directory has no countries available. Try again.", "Imenik trenutno nima držav. Poskusi znova.", "Im Verzeichnis sind derzeit keine Länder verfügbar. Versuche es erneut." } },
            { "CountriesFailed", new [] { "Could not load countries. Check your connection and try again.", "Držav ni bilo mogoče naložiti. Preveri povezavo in poskusi znova.", "Länder konnten nicht geladen werden. Prüfe deine Verbindung und versuche es erneut." } },
            { "StationsFailed", new [] { "Could not load stations. Try again.", "Postaj ni bilo mogoče naložiti. Poskusi znova.", "Sender konnten nicht geladen werden. Versuche es erneut." } },
            { "ResultsCount", new [] { "Shown: {0}", "Prikazanih: {0}", "Angezeigt: {0}" } },
            { "StationAdded", new [] { "{0} is already added", "{0} je že dodana", "{0} ist bereits hinzugefügt" } },
            { "StationAdd", new [] { "Add {0}", "Dodaj {0}", "{0} hinzufügen" } },
            { "VolumePercent", new [] { "{0} percent", "{0} odstotkov", "{0} Prozent" } },
            { "StationPlay", new [] { "Play {0}", "Predvajaj {0}", "{0} abspielen" } },
            { "StationRemove", new [] { "Remove {0}", "Odstrani {0}", "{0} entfernen" } },
            { "LoginError", new [] { "Could not change launch at login: {0}", "Zagona ob prijavi ni bilo mogoče spremeniti: {0}", "Start bei Anmeldung konnte nicht geändert werden: {0}" } },
            { "AppLanguage", new [] { "App language", "Jezik aplikacije", "App-Sprache" } },
            { "Automatic", new [] { "Automatic (Windows)", "Samodejno (Windows)", "Automatisch (Windows)" } },
            { "OpenApp", new [] { "Open Lorsalio", "Odpri Lorsalio", "Lorsalio öffnen" } },
            { "TrayTipTitle", new [] { "Lorsalio is in the system tray", "Lorsalio je v sistemski vrstici", "Lorsalio ist im Infobereich" } },
            { "TrayTip", new [] { "Tip: drag the radio icon from the hidden icons (^) onto the taskbar so it's always one click away.", "Nasvet: ikono radia povleci iz skritih ikon (^) na opravilno vrstico, da bo vedno na en klik.", "Tipp: Ziehe das Radio-Symbol aus den ausgeblendeten Symbolen (^) auf die Taskleiste, damit es immer einen Klick entfernt ist." } },
            { "Favorites", new [] { "Favorites", "Priljubljene", "Favoriten" } },
            { "TrayHintText", new [] { "Windows puts new icons among the hidden icons (^). To keep Lorsalio next to the clock, turn it on under Other system tray icons.", "Windows nove ikone skrije med skrite ikone (^). Da bo Lorsalio vedno ob uri, ga vklopi pod Druge ikone v sistemski vrstici.", "Windows legt neue Symbole unter den ausgeblendeten Symbolen (^) ab. Damit Lorsalio immer neben der Uhr bleibt, aktiviere es unter Andere Symbole der Taskleiste." } },
            { "MediaPackMissing", new [] { "This edition of Windows has no media components. Install the Media Feature Pack (Settings › Apps › Optional features) and restart Lorsalio.", "Ta izdaja sistema Windows nima medijskih komponent. Namesti Media Feature Pack (Nastavitve › Aplikacije › Izbirne funkcije) in znova zaženi Lorsalio.", "Dieser Windows-Edition fehlen die Medienkomponenten. Installiere das Media Feature Pack (Einstellungen › Apps › Optionale Features) und starte Lorsalio neu." } },
            { "UpdateAvailable", new [] { "Lorsalio {0} is available.", "Na voljo je Lorsalio {0}.", "Lorsalio {0} ist verfügbar." } },
            { "UpdateNow", new [] { "Update now", "Posodobi zdaj", "Jetzt aktualisieren" } },
            { "UpdateDownloading", new [] { "Downloading the update… {0} %", "Prenašam posodobitev … {0} %", "Update wird geladen … {0} %" } },
            { "UpToDate", new [] { "You have the latest version ({0}).", "Imaš najnovejšo različico ({0}).", "Du hast die neueste Version ({0})." } },
            { "UpdateFailed", new [] { "The update could not be installed. Try again later.", "Posodobitve ni bilo mogoče namestiti. Poskusi pozneje.", "Das Update konnte nicht installiert werden. Versuche es später erneut." } },
            { "UpdateCheckFailed", new [] { "Could not check for updates. Check your connection.", "Posodobitev ni bilo mogoče preveriti. Preveri povezavo.", "Updates konnten nicht geprüft werden. Prüfe deine Verbindung." } },
            { "UpdateCancelled", new [] { "The update was cancelled.", "Posodobitev je bila preklicana.", "Das Update wurde abgebrochen." } },
            { "CheckForUpdates", new [] { "Check for updates…", "Preveri posodobitve …", "Nach Updates suchen …" } },
            { "CheckingUpdates", new [] { "Checking for updates…", "Preverjam posodobitve …", "Suche nach Updates …" } },
            { "ContactSupport", new [] { "Contact support…", "Piši podpori …", "Support kontaktieren …" } },
            { "UpdateTipText", new [] { "Click the radio icon to update.", "Za posodobitev klikni ikono radia.", "Klicke auf das Radio-Symbol, um zu aktualisieren." } },
            { "AddStation", new [] { "Add a station", "Dodaj postajo", "Sender hinzufügen" } },
            { "TabDirectory", new [] { "Directory", "Imenik", "Verzeichnis" } },
            { "TabLink", new [] { "Link", "Povezava", "Link" } },
            { "TrayHintButton", new [] { "Show icon on the taskbar", "Pokaži ikono v opravilni vrstici", "Symbol in der Taskleiste anzeigen" } },
        };
    }
}
