/*
 * Runs a tray popup that plays a user's saved internet radio stations and lets them add more,
 * either from a pasted stream link or from a country-filtered station directory. One window is
 * built once and reused: ShowPopup measures the screen and taskbar edge, PlaceWindow pins the card
 * against that edge, and losing focus hides it again. ShowView switches between five views, only
 * one visible at a time. The saved stations live in an observable collection that is copied back
 * to settings on every change, and the player's state and track events all funnel into
 * UpdatePlayer. Link probes and directory searches each keep their own cancellation source and
 * compare it on return, so only the newest request may change the UI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Lorsalio.Core;
using Lorsalio.Services;
using Forms = System.Windows.Forms;

namespace Lorsalio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of directory results asked for per request; a page that comes back with at least this
    /// many entries sets _hasMore, so 60 results show "Show more" and 42 do not.
    /// </summary>
    private const int PageSize = 60;
    /// <summary>
    /// Already carries a query string with a subject, which is why ContactSupport appends its body
    /// with "&amp;" rather than "?".
    /// </summary>
    private const string SupportMail = "mailto:support@lorsalio.example?subject=Lorsalio%20for%20Windows";
    private const string PrivacyUrl = "https://lorsalio.example/privacy.html";
    private const string SupportPage = "https://lorsalio.example/support.html";

    /// <summary>
    /// Directory search results bound to ResultsList; a fresh search clears them, while "Show more"
    /// appends to them.
    /// </summary>
    private readonly ObservableCollection<DirectoryItem> _results = [];
    private readonly App _app;
    /// <summary>
    /// Saved stations bound to StationList; the constructor's handler writes a copy back to
    /// settings after every add, remove or move.
    /// </summary>
    private readonly ObservableCollection<Station> _stations;
    private readonly RadioBrowserClient _directory;
    /// <summary>
    /// Restarted on each keystroke in the search box, so a search fires only once typing has paused
    /// for its interval.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;

    /// <summary>
    /// Stays false until the constructor has wired everything; ApplyTexts, UpdatePlayer and
    /// Volume_ValueChanged do nothing while it is false.
    /// </summary>
    private bool _ready;
    private View _view = View.Player;
    /// <summary>
    /// UTC time of the last hide; MinValue makes the very first tray click always open the panel.
    /// </summary>
    private DateTime _lastHide = DateTime.MinValue;
    /// <summary>
    /// The clipboard link most recently offered by Add_Click, so the same link opens the paste view
    /// only once.
    /// </summary>
    private string? _lastClipboardOffer;
    /// <summary>
    /// State seen by the previous UpdatePlayer call, so errors react to state changes rather than
    /// to repeated events.
    /// </summary>
    private PlayerState _lastState;

    // The monitor edge the taskbar sits on; the window is placed against it.
    private enum Edge { Bottom, Top, Left, Right }
    /// <summary>
    /// Set by ShowPopup and read by PlaceWindow, together with the work area and anchor below; the
    /// anchor is the cursor position in screen pixels.
    /// </summary>
    private Edge _edge = Edge.Bottom;
    /// <summary>
    /// Default until the first ShowPopup, which has Width 0; PlaceWindow treats that as "nothing to
    /// place against yet".
    /// </summary>
    private Rectangle _workArea;
    private int _anchorX;
    private int _anchorY;
    /// <summary>
    /// True when opened from a tray click, so the card centres on the cursor; false places it in
    /// the corner of the work area.
    /// </summary>
    private bool _anchorAtCursor;

    // Drag to reorder.
    private Station? _dragStation;
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Becomes true once the pointer has moved 4 units vertically; after that every move reorders
    /// the list.
    /// </summary>
    private bool _dragging;

    // Directory state.
    private List<CountryCode>? _countries;
    /// <summary>
    /// Two-letter code of the country the directory searches; null until the country list has
    /// loaded.
    /// </summary>
    private string? _country;
    /// <summary>
    /// Number of results the server has returned so far for the current query; the next "Show more"
    /// request starts here.
    /// </summary>
    private int _offset;
    private bool _hasMore;
    /// <summary>
    /// Source of the newest directory search; an older search sees its own token cancelled or finds
    /// it is no longer the current one.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// Action bound to the directory's retry button, or null when no retry is offered.
    /// </summary>
    private Action? _retry;
    /// <summary>
    /// Web page address from the last probe that found a page rather than a stream, opened by the
    /// browser button.
    /// </summary>
    private Uri? _webpageUrl;
    /// <summary>
    /// Country list built for the picker in the current language; the filter narrows it without
    /// rebuilding it.
    /// </summary>
    private List<CountryItem> _countryItems = new List<CountryItem>();

    private enum View { Player, Paste, Directory, Country, Privacy }

    public MainWindow(App app)
    {
        InitializeComponent();

        _app = app;
        _directory = new RadioBrowserClient(App.Http);
        // The list from settings is copied into the collection, and each change replaces
        // Settings.Stations with a new list and schedules a save.
        _stations = new ObservableCollection<Station>(app.Settings.Stations);
        _stations.CollectionChanged += (_, _) =>
        {
            _app.Settings.Stations = _stations.ToList();
            _app.SaveSoon();
            UpdateEmptyState();
        };
        StationList.ItemsSource = _stations;
        ResultsList.ItemsSource = _results;

        StationList.MouseMove += List_MouseMove;
        StationList.MouseLeftButtonUp += List_MouseLeftButtonUp;
        // Capture can be lost to another window mid-drag; ending the drag here keeps no stale drag
        // state behind.
        StationList.LostMouseCapture += (_, _) => EndDrag();

        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause in typing instead of repeating.
            _searchDebounce.Stop();
            Search(reset: true);
        };

        // Settings hold volume as 0 to 1 and the slider 0 to 100, so 0.35 becomes 35; _ready is
        // still false, so the slider's handler does not save it straight back.
        VolumeSlider.Value = Math.Round(app.Settings.Volume * 100);

        Player.StateChanged += (_, _) => UpdatePlayer();
        Player.TrackChanged += (_, _) => UpdatePlayer();
        if (_app.Updates != null)
        {
            _app.Updates.Changed += (_, _) => RefreshUpdateBanner();
        }
        // The window is built once and reused, so its texts must follow a language change.
        Loc.LanguageChanged += (_, _) => ApplyTexts();
        // Losing focus to anything outside the card ends the panel; clicking the tray
        // icon to close it also lands here, just ahead of the click itself.
        Deactivated += (_, _) => HidePopup();
        PreviewKeyDown += OnPreviewKeyDown;
        // Re-anchor whenever the content changes size (player vs paste vs directory).
        SizeChanged += (_, _) => PlaceWindow();
        // Placement is deferred until layout at the new DPI has run, because PlaceWindow reads
        // ActualWidth and the current DPI scale.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(PlaceWindow), DispatcherPriority.Loaded);

        // Set before the first ApplyTexts and UpdatePlayer calls, which would otherwise return
        // without doing anything.
        _ready = true;
        ApplyTexts();
        UpdatePlayer();
        UpdateEmptyState();
    }

    private PlayerService Player => _app.Player;
    private AppSettings Settings => _app.Settings;

    // MARK: - Showing the panel

    public void ToggleFromTray()
    {
        if (IsVisible) { HidePopup(); return; }
        // The window already lost focus and hid itself for the same click; take that
        // as the close rather than reopening.
        if ((DateTime.UtcNow - _lastHide).TotalMilliseconds < 350) { return; }
        ShowPopup(atCursor: true);
    }

    /// <summary>
    /// Opens on the primary screen in the corner of its work area, or just brings an already open
    /// panel to the front.
    /// </summary>
    public void ShowAtTray()
    {
        if (IsVisible) { Activate(); return; }
        ShowPopup(atCursor: false);
    }

    private void ShowPopup(bool atCursor)
    {
        // The cursor is read either way, but only used as an anchor when atCursor is true.
        NativeMethods.GetCursorPos(out var cursor);
        var screen = atCursor
            ? Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y))
            : Forms.Screen.PrimaryScreen!;
        _workArea = screen.WorkingArea;
        var bounds = screen.Bounds;

        // The work area shrinks on the side the taskbar (or a dock, or a panel) occupies,
        // and that is the side to place the window against. Bottom wins a tie.
        if (_workArea.Bottom < bounds.Bottom) { _edge = Edge.Bottom; }
        else if (_workArea.Top > bounds.Top) { _edge = Edge.Top; }
        else if (_workArea.Left > bounds.Left) { _edge = Edge.Left; }
        else if (_workArea.Right < bounds.Right) { _edge = Edge.Right; }
        else { _edge = Edge.Bottom; }

        _anchorX = cursor.X;
        _anchorY = cursor.Y;
        _anchorAtCursor = atCursor;

        // Every opening starts on the player view, whatever view the panel was hidden in.
        ShowView(View.Player);

        // Invisible while it is positioned, so the window never flashes somewhere wrong.
        Opacity = 0;
        Show();
        PlaceWindow();
        Activate();
        // Foreground and keyboard focus are requested as well, so that a later click elsewhere
        // raises Deactivated and the panel hides.
        NativeMethods.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        Focus();
        Opacity = 1;

        UpdateTrayHint();
        RefreshUpdateBanner();
        ScrollCurrentIntoView();
    }

    private void HidePopup()
    {
        // Hiding is skipped when already hidden, so _lastHide only records real hides.
        if (!IsVisible) { return; }
        // The options menu takes focus while it is open; that must not hide the panel under it.
        if (OptionsMenu.IsOpen) { return; }
        // ToggleFromTray compares against this time to tell a click that closed the panel from one
        // meant to reopen it.
        _lastHide = DateTime.UtcNow;
        EndDrag();
        Hide();
    }

    private void PlaceWindow()
    {
        // Called on every size and DPI change too; it returns until the window is visible and
        // ShowPopup has captured a work area.
        if (!IsVisible || _workArea.Width == 0) { return; }

        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) { return; }

        // Converts the window's device-independent size into screen pixels; at 150% a card 360
        // wide becomes 540 pixels.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var width = (int)Math.Round(ActualWidth * scale);
        var height = (int)Math.Round(ActualHeight * scale);
        if (width <= 0 || height <= 0) { return; }

        // A notch lets the card tuck behind the taskbar's edge.
        var notch = (int)Math.Round(4 * scale);

        var area = _workArea;
        int x, y;
        // For example, bottom edge, work area 0 to 1920 by 0 to 1040, card 540 by 600, notch 6 and
        // cursor at X 1800: x is 1800 − 270 = 1530, y is 1040 − 600 + 6 = 446.
        switch (_edge)
        {
            case Edge.Top:
                // Hanging from the top edge.
                x = _anchorAtCursor ? _anchorX - width / 2 : area.Right - width + notch;
                y = area.Top - notch;
                break;
            case Edge.Left:
                x = area.Left - notch;
                y = _anchorAtCursor ? _anchorY - height / 2 : area.Bottom - height + notch;
                break;
            case Edge.Right:
                x = area.Right - width + notch;
                y = _anchorAtCursor ? _anchorY - height / 2 : area.Bottom - height + notch;
                break;
            default:
                x = _anchorAtCursor ? _anchorX - width / 2 : area.Right - width + notch;
                y = area.Bottom - height + notch;
                break;
        }

        // Never leave the visible monitor's work area.
        x = Math.Max(area.Left - notch, Math.Min(x, area.Right - width + notch));
        y = Math.Max(area.Top - notch, Math.Min(y, area.Bottom - height + notch));

        // Only moves the window: SWP_NOSIZE keeps the size WPF laid out, the window is kept
        // topmost, and SWP_NOACTIVATE leaves activation alone.
        NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HWND_TOPMOST,
            x,
            y,
            0,
            0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape closes the panel only from the player view; from any other view it steps back
            // one level.
            if (_view == View.Player) { HidePopup(); }
            else { GoBack(); }
            e.Handled = true;
            return;
        }
        // Space is the obvious play/pause; don't steal it from the text fields.
        if (e.Key == Key.Space && _view == View.Player
            && Keyboard.FocusedElement is not TextBox && Keyboard.FocusedElement is not ButtonBase)
        {
            if (Player.Station != null) { Player.Toggle(); }
            e.Handled = true;
        }
    }

    // MARK: - Views

    private void ShowView(View view)
    {
        // Exactly one view is visible at any time; _view records which, and the key and probe code
        // read it.
        _view = view;
        PlayerView.Visibility = view == View.Player ? Visibility.Visible : Visibility.Collapsed;
        PasteView.Visibility = view == View.Paste ? Visibility.Visible : Visibility.Collapsed;
        DirectoryView.Visibility = view == View.Directory ? Visibility.Visible : Visibility.Collapsed;
        CountryView.Visibility = view == View.Country ? Visibility.Visible : Visibility.Collapsed;
        PrivacyView.Visibility = view == View.Privacy ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the paste view cancels a running link check, so its result cannot act on a view
        // that is gone.
        if (view != View.Paste) { CancelProbe(); }
    }

    private void GoBack()
    {
        // The country picker returns to the directory; every other view returns to the player.
        if (_view == View.Country)
        {
            ShowView(View.Directory);
            FocusLater(SearchBox);
            return;
        }
        ShowView(View.Player);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>
    /// Focus is posted to the dispatcher, so it runs after the current handler and the visibility
    /// change it made; a collapsed element cannot take focus.
    /// </summary>
    private void FocusLater(UIElement element)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            element.Focus();
            Keyboard.Focus(element);
        }), DispatcherPriority.Input);
    }

    // MARK: - Texts and placeholders

    private void ApplyTexts()
    {
        if (!_ready) { return; }

        MoreButton.ToolTip = Loc.T("Options");
        AutomationProperties.SetName(MoreButton, Loc.T("Options"));
        AddButton.ToolTip = Loc.T("AddStation");
        AutomationProperties.SetName(AddButton, Loc.T("AddStation"));
        DismissButton.ToolTip = Loc.T("Dismiss");
        TrayHintText.Text = Loc.T("TrayHintText");
        TrayHintButton.Content = Loc.T("TrayHintButton");
        TrayHintClose.ToolTip = Loc.T("Dismiss");
        AutomationProperties.SetName(VolumeSlider, Loc.T("Volume"));

        EmptyTitle.Text = Loc.T("EmptyHint");
        EmptyHelp.Text = Loc.T("HelpText");

        PasteTitle.Text = Loc.T("AddStation");
        DirectoryTitle.Text = Loc.T("AddStation");
        foreach (var tab in new[] { PasteTabDirectory, DirTabDirectory })
        {
            tab.Content = Loc.T("TabDirectory");
        }
        foreach (var tab in new[] { PasteTabLink, DirTabLink })
        {
            tab.Content = Loc.T("TabLink");
        }
        AutomationProperties.SetName(UrlBox, Loc.T("DirectStreamUrl"));
        NamePlaceholder.Text = Loc.T("NameOptional");
        StreamHintText.Text = Loc.T("StreamHint");
        ClipboardButton.ToolTip = Loc.T("PasteFromClipboard");
        PasteCancel.Content = Loc.T("Cancel");
        PasteSave.Content = Loc.T("SaveAndPlay");
        OpenBrowserButton.Content = Loc.T("OpenInBrowser");

        CountryLabel.Text = Loc.T("Country");
        SearchPlaceholder.Text = Loc.T("StationName");
        AutomationProperties.SetName(SearchBox, Loc.T("StationName"));
        ClearSearchButton.ToolTip = Loc.T("ClearSearch");
        ShowMoreButton.Content = Loc.T("ShowMore");
        DirectoryRetry.Content = Loc.T("TryAgain");
        CountryTitle.Text = Loc.T("Country");
        CountryFilterPlaceholder.Text = Loc.T("Country");

        UpdateCountryButton();
        UpdateResultsFooter();
        // Directory rows keep their own texts, so each one is asked to refresh.
        foreach (var item in _results) { item.RefreshTexts(); }
        foreach (var back in new[] { PasteBack, DirectoryBack, CountryBack, PrivacyBack })
        {
            back.ToolTip = Loc.T("BackToStations");
            AutomationProperties.SetName(back, Loc.T("Back"));
        }
        // The country picker's back button returns to the directory, so its tooltip is set over
        // the one the loop gave it.
        CountryBack.ToolTip = Loc.T("Back");

        PrivacyTitle.Text = Loc.T("PrivacyHelp");
        HelpHeading.Text = Loc.T("HelpContact");
        HelpBody.Text = Loc.T("HelpText");
        DataHeading.Text = Loc.T("YourData");
        DataBody.Text = Loc.T("YourDataText");
        ConnectionsHeading.Text = Loc.T("Connections");
        ConnectionsBody.Text = Loc.T("ConnectionsText");
        RemovingHeading.Text = Loc.T("RemovingData");
        RemovingBody.Text = Loc.T("RemovingDataText");
        SourcesHeading.Text = Loc.T("Sources");
        SourcesBody.Text = Loc.T("SourcesText");
        SupportButton.Content = Loc.T("EmailSupport");
        PrivacyWebButton.Content = Loc.T("OnlinePrivacy");

        // Shows major.minor.build of the running assembly; a missing version leaves the parts
        // empty.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = "Lorsalio " + version?.Major + "." + version?.Minor + "." + version?.Build +
                           " · Windows · © 2026 Example Author";

        UpdatePlaceholders();
        // The player's own texts follow as well.
        UpdatePlayer();
    }

    /// <summary>
    /// Each placeholder overlay is visible only while its box is empty; the clear-search button is
    /// the opposite, visible only once there is text to clear.
    /// </summary>
    private void UpdatePlaceholders()
    {
        UrlPlaceholder.Visibility = UrlBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        NamePlaceholder.Visibility = NameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearSearchButton.Visibility = SearchBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        CountryFilterPlaceholder.Visibility = CountryFilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // MARK: - Player

    private void UpdatePlayer()
    {
        if (!_ready) { return; }

        var station = Player.Station;
        var state = Player.State;

        StationTitle.Text = station?.Name ?? Loc.T("ChooseStation");
        // Connecting, playing and failed have their own texts; any other state reads "ready" when
        // a station is chosen and shows the empty hint when none is.
        StatusText.Text = state switch
        {
            PlayerState.Connecting => Loc.T("Connecting"),
            PlayerState.Playing => Loc.T("Playing"),
            PlayerState.Failed => Loc.T("ConnectionFailed"),
            _ when station != null => Loc.T("Ready"),
            _ => Loc.T("EmptyHint"),
        };
        LiveDot.Visibility = state == PlayerState.Playing ? Visibility.Visible : Visibility.Collapsed;
        ConnectSpinner.Visibility = state == PlayerState.Connecting ? Visibility.Visible : Visibility.Collapsed;

        // The play/pause icon, tooltip and name follow Player.IsActive, while the live dot and
        // spinner follow the exact state.
        bool isPlaying = Player.IsActive;
        PlayIcon.Visibility = isPlaying ? Visibility.Collapsed : Visibility.Visible;
        PauseIcon.Visibility = isPlaying ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.IsEnabled = station != null;
        PlayButton.ToolTip = isPlaying ? Loc.T("Pause") : Loc.T("Play");
        AutomationProperties.SetName(PlayButton, isPlaying ? Loc.T("Pause") : Loc.T("Play"));

        // The track title shows only while active, upper-cased in the current culture for display,
        // with the original text kept as the tooltip.
        string? track = isPlaying ? Player.Track : null;
        if (!string.IsNullOrEmpty(track))
        {
            TrackText.Text = track.ToUpper(CultureInfo.CurrentCulture);
            TrackText.ToolTip = track;
            TrackText.Visibility = Visibility.Visible;
        }
        else
        {
            TrackText.Visibility = Visibility.Collapsed;
        }

        // Compared by reference, so only the very object the player holds is marked current or
        // playing.
        foreach (var item in _stations)
        {
            item.IsCurrent = ReferenceEquals(item, station);
            item.IsPlaying = ReferenceEquals(item, station) && state == PlayerState.Playing;
        }

        // The error appears once when playback enters the failed state; further failed events do
        // not bring back a banner the user dismissed.
        if (state == PlayerState.Failed && _lastState != PlayerState.Failed)
        {
            ShowError(Player.MediaUnavailable ? Loc.T("MediaPackMissing") : Loc.T("PlaybackError"));
        }
        // A retry that works must not leave the error it had to show the first time up.
        if (state == PlayerState.Connecting && _lastState != PlayerState.Connecting
            && ErrorBanner.Tag as string == "playback")
        {
            HideError();
        }
        _lastState = state;
    }

    /// <summary>
    /// Starting playback clears any old error and remembers the station as the last one played.
    /// </summary>
    public void PlayStation(Station station)
    {
        if (station == null) { return; }
        HideError();
        Player.Play(station);
        Settings.LastStationId = station.Id;
        _app.SaveSoon();
    }

    /// <summary>
    /// Pauses an active station, otherwise starts the selected one again through PlayStation so the
    /// error is cleared and the choice saved.
    /// </summary>
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Player.Station == null) { return; }
        if (Player.IsActive) { Player.Pause(); }
        else { PlayStation(Player.Station); }
    }

    /// <summary>
    /// The slider value is clamped to 0 to 100 and scaled; 73 sets the player and settings to 0.73
    /// and the tooltip to 73 percent.
    /// </summary>
    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) { return; }
        var value = Math.Max(0d, Math.Min(100d, e.NewValue)) / 100d;
        Player.Volume = value;
        Settings.Volume = value;
        _app.SaveSoon();
        VolumeSlider.ToolTip = Loc.F("VolumePercent", (int)Math.Round(e.NewValue));
    }

    private void Volume_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch moves 5 either way, whatever the size of the delta, and the result
        // stays within 0 to 100.
        VolumeSlider.Value = Math.Max(0, Math.Min(100, VolumeSlider.Value + (e.Delta > 0 ? 5 : -5)));
        e.Handled = true;
    }

    /// <summary>
    /// The two icons beside the slider step by 10; the slider's own handler then applies and saves
    /// the value.
    /// </summary>
    private void VolumeDown_Click(object sender, MouseButtonEventArgs e) => VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 10);
    private void VolumeUp_Click(object sender, MouseButtonEventArgs e) => VolumeSlider.Value = Math.Min(100, VolumeSlider.Value + 10);

    // MARK: - Messages

    private void ShowError(string message, string kind = "playback")
    {
        ErrorText.Text = message;
        // Only a playback error may be cleared again by a reconnect;
        // otherwise the automatic retry would hide a login error the same way.
        ErrorBanner.Tag = kind;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        // Clearing the tag as well keeps a later reconnect from matching a banner that is no
        // longer shown.
        ErrorBanner.Visibility = Visibility.Collapsed;
        ErrorBanner.Tag = null;
    }

    private void DismissError_Click(object sender, RoutedEventArgs e) => HideError();

    /// <summary>
    /// Checked on every opening, because the icon can become visible in the taskbar at any time.
    /// </summary>
    private void UpdateTrayHint()
    {
        // Windows may keep every tray icon tucked away once it has learned a behaviour;
        // until Lorsalio's own icon is shown again, say where to find it.
        bool show = !Settings.TrayHintDismissed && !TrayVisibility.IsIconPromoted();
        TrayHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TrayHintOpen_Click(object sender, RoutedEventArgs e) => TrayVisibility.OpenTaskbarSettings();

    /// <summary>
    /// Dismissal is stored in settings, so the hint stays away on later openings.
    /// </summary>
    private void TrayHintClose_Click(object sender, RoutedEventArgs e)
    {
        Settings.TrayHintDismissed = true;
        _app.SaveSoon();
        TrayHint.Visibility = Visibility.Collapsed;
    }

    // MARK: - Stations

    private void UpdateEmptyState()
    {
        bool empty = _stations.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        StationScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Deferred to Loaded priority so row containers exist; a row that has not been generated gives
    /// no container and nothing scrolls.
    /// </summary>
    private void ScrollCurrentIntoView()
    {
        var station = Player.Station;
        if (station == null) { return; }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (StationList.ItemContainerGenerator.ContainerFromItem(station) is FrameworkElement element)
            {
                element.BringIntoView();
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Row templates carry their station as DataContext; any other sender gives null.
    /// </summary>
    private static Station? StationOf(object sender) => (sender as FrameworkElement)?.DataContext as Station;

    private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (StationOf(sender) is not { } station) { return; }
        // Clicking the station that is already playing does nothing, so it does not restart the
        // stream.
        if (ReferenceEquals(station, Player.Station) && Player.IsActive) { return; }
        PlayStation(station);
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        if (StationOf(sender) is not { } station) { return; }
        // The collection does not report property changes, so the save is requested directly.
        station.Favorite = !station.Favorite;
        _app.SaveSoon();
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveStation(StationOf(sender));

    /// <summary>
    /// Removing the current station stops playback, selects the first remaining one without playing
    /// it, and stores its id, or null once the list is empty.
    /// </summary>
    private void RemoveStation(Station? station)
    {
        if (station == null) { return; }
        bool wasPlaying = ReferenceEquals(station, Player.Station);
        _stations.Remove(station);
        if (wasPlaying)
        {
            Player.Stop();
            var next = _stations.FirstOrDefault();
            if (next != null) { Player.Select(next); }
            Settings.LastStationId = next?.Id;
        }
        UpdatePlayer();
    }

    /// <summary>
    /// Delta is −1 or +1; a move past either end is ignored, so moving the first row up with index
    /// 0 gives target −1 and nothing happens.
    /// </summary>
    private void MoveStation(Station station, int delta)
    {
        int index = _stations.IndexOf(station);
        int target = index + delta;
        if (index < 0 || target < 0 || target >= _stations.Count) { return; }
        _stations.Move(index, target);
    }

    // Rows are dragged by their handle; the list follows the pointer from there.
    private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStation = StationOf(sender);
        if (_dragStation == null) { return; }
        _dragStart = e.GetPosition(StationList);
        _dragging = false;
        Mouse.Capture(StationList);
        e.Handled = true;
    }

    private void List_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStation == null || Mouse.Captured != StationList) { return; }

        var point = e.GetPosition(StationList);
        // Below 4 units of vertical movement the press still counts as a click; once exceeded the
        // drag stays on until release.
        if (!_dragging && Math.Abs(point.Y - _dragStart.Y) < 4) { return; }
        _dragging = true;

        // Row height so the station can follow the pointer without jumping.
        var probe = StationList.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
        // Rows are assumed to be the same height; the first row's height is used, or 48 before any
        // row is measured.
        double rowHeight = probe != null && probe.ActualHeight > 0 ? probe.ActualHeight : 48;

        // For example, a pointer at Y 130 with rows 48 high gives floor(2.7) = 2, so the station
        // moves to index 2, clamped to the list's range.
        int target = (int)Math.Floor(point.Y / rowHeight);
        target = Math.Max(0, Math.Min(_stations.Count - 1, target));
        int current = _stations.IndexOf(_dragStation);
        if (current >= 0 && target != current)
        {
            // Each move changes the collection, so settings are rewritten and saved step by step
            // while dragging.
            _stations.Move(current, target);
        }

        // Keep the dragged row on screen when the list is longer than the window.
        var scroll = e.GetPosition(StationScroll);
        // Within 12 units of the scroll area's top or bottom, each move event scrolls 6 units in
        // that direction.
        if (scroll.Y < 12)
        {
            StationScroll.ScrollToVerticalOffset(StationScroll.VerticalOffset - 6);
        }
        else if (scroll.Y > StationScroll.ActualHeight - 12)
        {
            StationScroll.ScrollToVerticalOffset(StationScroll.VerticalOffset + 6);
        }
    }

    private void List_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only acts while a drag is pending; otherwise the release belongs to the row.
        if (_dragStation == null) { return; }
        e.Handled = true;
        // Releasing capture raises LostMouseCapture, whose handler calls EndDrag; the second
        // EndDrag below then returns at its null check.
        StationList.ReleaseMouseCapture();
        EndDrag();
    }

    /// <summary>
    /// Safe to call more than once; it is also used when the panel hides mid-drag.
    /// </summary>
    private void EndDrag()
    {
        if (_dragStation == null) { return; }
        _dragStation = null;
        _dragging = false;
        if (Mouse.Captured == StationList) { StationList.ReleaseMouseCapture(); }
    }

    /// <summary>
    /// The menu is rebuilt on every opening so its texts, favourite state and move limits match the
    /// row right now; an unmatched row cancels the menu.
    /// </summary>
    private void Row_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement row ||
            StationOf(sender) is not { } station ||
            row.ContextMenu is not { } menu)
        {
            e.Handled = true;
            return;
        }

        menu.Items.Clear();
        int index = _stations.IndexOf(station);
        menu.Items.Add(Item(Loc.F("StationPlay", station.Name), () => PlayStation(station)));
        menu.Items.Add(Item(station.Favorite ? Loc.T("RemoveFavorite") : Loc.T("AddFavorite"), () =>
        {
            station.Favorite = !station.Favorite;
            _app.SaveSoon();
        }));
        menu.Items.Add(new Separator());
        var up = Item(Loc.T("MoveUp"), () => MoveStation(station, -1));
        // "Move up" is disabled on the first row and "Move down" on the last.
        up.IsEnabled = index > 0;
        menu.Items.Add(up);
        var down = Item(Loc.T("MoveDown"), () => MoveStation(station, +1));
        down.IsEnabled = index < _stations.Count - 1;
        menu.Items.Add(down);
        menu.Items.Add(Item(Loc.T("CopyLink"), () =>
        {
            // Setting the clipboard can throw while another process holds it; the copy is then
            // silently skipped.
            try { System.Windows.Clipboard.SetText(station.Url); } catch { }
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.F("StationRemove", station.Name), () => RemoveStation(station)));
    }

    /// <summary>
    /// Builds a menu entry that runs action on click; isChecked marks the current choice, as in the
    /// language list.
    /// </summary>
    private static MenuItem Item(string header, Action action, bool isChecked = false)
    {
        var item = new MenuItem
        {
            // An underscore in a station name would otherwise read as an access key.
            Header = (header ?? "").Replace("_", "__"),
            IsChecked = isChecked,
        };
        item.Click += (_, _) => action();
        return item;
    }

    // MARK: - Options

    private async void More_Click(object sender, RoutedEventArgs e)
    {
        var startup = await StartupManager.GetStatusAsync();

        var menu = OptionsMenu;
        menu.Items.Clear();

        // A disabled entry showing the running version.
        var version = Item("Lorsalio " + UpdateService.CurrentVersion, () => { });
        version.IsEnabled = false;
        menu.Items.Add(version);
        menu.Items.Add(new Separator());

        var language = new MenuItem { Header = Loc.T("AppLanguage") };
        string current = Settings.Language;
        // The stored language setting decides which entry is checked; "auto" is its own setting
        // value.
        language.Items.Add(Item(Loc.T("Automatic"), () => _app.SetLanguage("auto"), current == "auto"));
        language.Items.Add(new Separator());
        language.Items.Add(Item("Slovenščina", () => _app.SetLanguage("sl"), current == "sl"));
        language.Items.Add(Item("English", () => _app.SetLanguage("en"), current == "en"));
        language.Items.Add(Item("Deutsch", () => _app.SetLanguage("de"), current == "de"));
        menu.Items.Add(language);

        // No toggle where starting at login is unavailable.
        if (startup != StartupStatus.Unavailable)
        {
            bool enabled = startup == StartupStatus.Enabled;
            // The entry toggles to the opposite of the status read when the menu was built.
            var login = Item(Loc.T("LaunchAtLogin"), () => ToggleLaunchAtLogin(!enabled), isChecked: enabled);
            // Disabled by policy or by the user, the entry is shown but greyed out; only the user
            // case adds a shortcut to the system settings.
            login.IsEnabled = startup != StartupStatus.DisabledByPolicy && startup != StartupStatus.DisabledByUser;
            menu.Items.Add(login);

            if (startup == StartupStatus.DisabledByUser)
            {
                menu.Items.Add(Item(Loc.T("AllowInSettings"), StartupManager.OpenStartupSettings));
            }
        }
        menu.Items.Add(new Separator());

        if (_app.Updates != null)
        {
            menu.Items.Add(Item(Loc.T("CheckForUpdates"), CheckForUpdates));
        }
        menu.Items.Add(Item(Loc.T("ContactSupport"), ContactSupport));
        menu.Items.Add(Item(Loc.T("PrivacyHelp"), () => ShowView(View.Privacy)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("Quit"), () => _app.Quit()));

        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Asking to enable can come back as still disabled by the user; that and any exception show a
    /// login-kind error, which a playback reconnect will not clear.
    /// </summary>
    private async void ToggleLaunchAtLogin(bool enable)
    {
        try
        {
            var result = await StartupManager.SetEnabledAsync(enable);
            if (enable && result == StartupStatus.DisabledByUser)
            {
                ShowError(Loc.F("LoginError", Loc.T("AllowInSettings")), kind: "login");
            }
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("LoginError", ex.Message), kind: "login");
        }
    }

    // MARK: - Add station

    private static string? ClipboardLink()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText()) { return null; }
            var text = (System.Windows.Clipboard.GetText() ?? "").Trim();
            if (text.Length == 0 || text.Length > 2048 || text.IndexOfAny([' ', '\r', '\n', '\t']) >= 0)
            {
                return null;
            }
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? text
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void TabDirectory_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the tab of the view already shown does nothing.
        if (_view == View.Directory) { return; }
        ShowDirectory();
    }

    private void TabLink_Click(object sender, RoutedEventArgs e)
    {
        if (_view == View.Paste) { return; }
        // A link typed on an earlier visit is kept; the clipboard link is only offered when the
        // box is empty.
        var typed = UrlBox.Text.Trim();
        var url = typed.Length > 0 ? typed : ClipboardLink();
        ShowPaste(url);
    }

    /// <summary>
    /// Opens the paste view on a clean state: name cleared, old verdict hidden, save enabled; focus
    /// goes to the name box when a link is already filled in.
    /// </summary>
    private void ShowPaste(string? url)
    {
        UrlBox.Text = url ?? "";
        NameBox.Text = "";
        HidePasteMessage();
        PasteSave.IsEnabled = true;
        ShowView(View.Paste);
        FocusLater(string.IsNullOrEmpty(url) ? UrlBox : NameBox);
        UrlBox.CaretIndex = UrlBox.Text.Length;
    }

    private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholders();
        // A verdict on an old link is worthless the moment the address changes.
        HidePasteMessage();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePlaceholders();

    private void PasteField_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter saves only while the save button is enabled, so it cannot start a second check
        // during one in progress.
        if (e.Key == Key.Return && PasteSave.IsEnabled)
        {
            SavePastedLink();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Takes any clipboard text, unlike ClipboardLink; checking happens when saving, through
    /// StreamProbe.Normalize.
    /// </summary>
    private void PasteClipboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                UrlBox.Text = System.Windows.Clipboard.GetText().Trim();
                UrlBox.CaretIndex = UrlBox.Text.Length;
                FocusLater(NameBox);
            }
        }
        catch
        {
            // Clipboard unavailable; the user can still type.
        }
    }

    private void PasteSave_Click(object sender, RoutedEventArgs e) => SavePastedLink();

    /// <summary>
    /// Checks the link and acts on what it turns out to be. A newer call or leaving the view
    /// cancels the running probe through CancelProbe.
    /// </summary>
    private async void SavePastedLink()
    {
        var url = StreamProbe.Normalize(UrlBox.Text);
        // Normalize returns null for input it cannot use as a link, and no probe is started.
        if (url == null)
        {
            ShowPasteMessage(Loc.T("EnterStreamUrl"), isError: true, busy: false);
            return;
        }

        CancelProbe();
        var cts = new CancellationTokenSource();
        _probeCts = cts;
        ShowPasteMessage(Loc.T("Checking"), isError: false, busy: true);
        PasteSave.IsEnabled = false;

        ProbeResult result;
        try
        {
            result = await StreamProbe.ProbeAsync(App.Http, url, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled probe returns silently; whoever cancelled it has already reset the
            // button.
            return;
        }
        catch (Exception)
        {
            // Any other failure counts as an unreachable link.
            result = ProbeResult.Of(LinkKind.Unreachable, url);
        }
        finally
        {
            // Only the probe that is still current re-enables saving; a superseded one leaves the
            // newer probe's state alone.
            if (ReferenceEquals(_probeCts, cts))
            {
                _probeCts = null;
                PasteSave.IsEnabled = true;
            }
            cts.Dispose();
        }

        // The user may have left the paste view while the check ran; the result is then dropped.
        if (_view != View.Paste) { return; }

        switch (result.Kind)
        {
            case LinkKind.Stream:
                var name = NameBox.Text.Trim();
                // The name comes from the name box first, then from the probe's suggestion, then
                // from a default text.
                if (name.Length == 0)
                {
                    name = !string.IsNullOrWhiteSpace(result.SuggestedName)
                        ? result.SuggestedName!.Trim()
                        : Loc.T("MyStation");
                }
                AddStation(name, result.Url!.AbsoluteUri, null, play: true);
                ShowView(View.Player);
                break;
            case LinkKind.Webpage:
                // Falls back to the normalized input address when the probe gives none.
                _webpageUrl = result.Url ?? url;
                ShowPasteMessage(Loc.T("IsWebpage"), isError: false, busy: false);
                // Shown after ShowPasteMessage, because that method always hides this button.
                OpenBrowserButton.Visibility = Visibility.Visible;
                break;
            case LinkKind.Unreachable:
                ShowPasteMessage(Loc.T("ConnectionFailed") + ". " + Loc.T("PlaybackError"),
                    isError: true, busy: false);
                break;
            default:
                ShowPasteMessage(Loc.T("NotAudio"), isError: true, busy: false);
                break;
        }
    }

    /// <summary>
    /// The text colour comes from the error or secondary brush resource; every call hides the
    /// browser button, and callers that need it show it again.
    /// </summary>
    private void ShowPasteMessage(string text, bool isError, bool busy)
    {
        PasteMessage.Text = text;
        PasteMessage.SetResourceReference(TextBlock.ForegroundProperty, isError ? "ErrorBrush" : "SecondaryTextBrush");
        PasteSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        OpenBrowserButton.Visibility = Visibility.Collapsed;
        PasteMessagePanel.Visibility = Visibility.Visible;
    }

    private void HidePasteMessage()
    {
        PasteMessagePanel.Visibility = Visibility.Collapsed;
        OpenBrowserButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The field is cleared before cancelling, so the cancelled probe's finally block sees it is no
    /// longer current and leaves the button alone.
    /// </summary>
    private void CancelProbe()
    {
        var cts = _probeCts;
        _probeCts = null;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
        }
        if (PasteSave != null) { PasteSave.IsEnabled = true; }
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (_webpageUrl != null) { OpenUrl(_webpageUrl.AbsoluteUri); }
    }

    /// <summary>
    /// An existing station with the same directory id or the same URL is reused as it is, name
    /// unchanged. With play false, it is only selected when nothing else is, and the current
    /// station is left alone.
    /// </summary>
    private Station AddStation(string name, string url, string? directoryId, bool play)
    {
        // Adding a station that is already there must not create a duplicate.
        var existing = _stations.FirstOrDefault(s =>
            (directoryId != null && s.DirectoryId == directoryId) || SameUrl(s.Url, url));
        if (existing == null)
        {
            existing = new Station(name, url, directoryId);
            _stations.Add(existing);
        }

        if (play) { PlayStation(existing); }
        else if (Player.Station == null)
        {
            Player.Select(existing);
            Settings.LastStationId = existing.Id;
        }
        UpdatePlayer();
        ScrollCurrentIntoView();
        return existing;
    }

    private bool IsSavedStation(string url) => _stations.Any(st => SameUrl(st.Url, url));

    private static bool SameUrl(string a, string b) =>
        string.Equals((a ?? "").Trim().TrimEnd('/'), (b ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    // MARK: - Directory

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A radio link already on the clipboard opens straight onto it; otherwise the
        // directory is the better starting point for someone without a link to hand.
        var clip = ClipboardLink();
        // A link already saved, or already offered once, goes to the directory instead, so
        // pressing Add again with the same clipboard reaches the directory.
        if (clip != null && !string.Equals(clip, _lastClipboardOffer, StringComparison.Ordinal) && !IsSavedStation(clip))
        {
            _lastClipboardOffer = clip;
            ShowPaste(clip);
            return;
        }
        ShowDirectory();
    }

    /// <summary>
    /// The first visit loads countries, which then runs the first search; an empty result list
    /// searches again; otherwise only the added marks are refreshed, since stations may have
    /// changed meanwhile.
    /// </summary>
    private void ShowDirectory()
    {
        ShowView(View.Directory);
        FocusLater(SearchBox);
        if (_countries == null)
        {
            LoadCountries();
        }
        else if (_results.Count == 0)
        {
            Search(reset: true);
        }
        else
        {
            RefreshAddedFlags();
        }
    }

    /// <summary>
    /// The country button stays disabled until a list arrives; an empty list and a failure both
    /// offer this same method as the retry.
    /// </summary>
    private async void LoadCountries()
    {
        SetDirectoryStatus(Loc.T("LoadingCountries"), busy: true, retry: null);
        CountryButton.IsEnabled = false;
        try
        {
            var countries = await _directory.GetCountryCodesAsync(CancellationToken.None);
            if (countries.Count == 0)
            {
                SetDirectoryStatus(Loc.T("NoCountries"), busy: false, retry: LoadCountries);
                return;
            }
            _countries = countries;
            _country = PickInitialCountry(countries);
            CountryButton.IsEnabled = true;
            UpdateCountryButton();
            Search(reset: true);
        }
        catch (Exception)
        {
            SetDirectoryStatus(Loc.T("CountriesFailed"), busy: false, retry: LoadCountries);
        }
    }

    /// <summary>
    /// Tries the last used country, then the system region, then a default for the app language,
    /// taking the first that the list contains; otherwise the country with most stations. The
    /// caller only passes a non-empty list, so First does not fail.
    /// </summary>
    private string PickInitialCountry(List<CountryCode> list)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(Settings.LastCountry)) { candidates.Add(Settings.LastCountry!); }
        // Reading the system region is guarded, so a failure just drops that candidate.
        try { candidates.Add(RegionInfo.CurrentRegion.TwoLetterISORegionName); } catch { }
        candidates.Add(Loc.Language == "de" ? "DE" : Loc.Language == "sl" ? "SI" : "US");

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate)) { continue; }
            var code = candidate.ToUpperInvariant();
            if (list.Any(c => c.Code == code)) { return code; }
        }
        return list.OrderByDescending(c => c.StationCount).First().Code;
    }

    private void UpdateCountryButton()
    {
        CountryButtonText.Text = _country != null
            ? CountryNames.Get(_country, Loc.Language)
            : Loc.T("LoadingCountries");
    }

    /// <summary>
    /// Until the country list has loaded there is nothing to search, so typing only updates the
    /// placeholders.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholders();
        if (_countries == null) { return; }
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && _countries != null)
        {
            // Enter searches at once and drops the pending debounced search.
            _searchDebounce.Stop();
            Search(reset: true);
            e.Handled = true;
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Emptying the box raises TextChanged, which schedules a search with an empty query.
        SearchBox.Text = "";
        FocusLater(SearchBox);
    }

    private void ShowMore_Click(object sender, RoutedEventArgs e) => Search(reset: false);

    private void DirectoryRetry_Click(object sender, RoutedEventArgs e) => _retry?.Invoke();

    /// <summary>
    /// A reset starts a new query from offset 0; otherwise the next page is appended. A starting
    /// search cancels the previous one, and the finally block touches the UI only if this search is
    /// still the newest.
    /// </summary>
    private async void Search(bool reset)
    {
        if (_country == null) { return; }

        if (_searchCts != null)
        {
            try { _searchCts.Cancel(); } catch { }
        }
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        if (reset)
        {
            _results.Clear();
            _offset = 0;
            _hasMore = false;
            ResultsScroll.ScrollToTop();
            SetDirectoryStatus(null, busy: true, retry: null);
        }
        ShowMoreButton.IsEnabled = false;
        UpdateResultsFooter();

        try
        {
            var page = await _directory.SearchAsync(_country, SearchBox.Text, _offset, PageSize, cts.Token);
            // A newer search replaced this one while it waited; its page is thrown away.
            if (cts.IsCancellationRequested) { return; }

            // The offset advances by the raw page size, duplicates included, so the next page
            // starts right after the server's last row.
            _offset += page.Count;
            _hasMore = page.Count >= PageSize;

            // Entries are keyed by directory id, or by stream URL when there is none, so a station
            // returned on two pages appears once.
            var seen = new HashSet<string>(_results.Select(r => r.Source.Uuid ?? r.Source.PlayableUrl));
            foreach (var station in page)
            {
                var key = station.Uuid ?? station.PlayableUrl;
                if (seen.Add(key))
                {
                    _results.Add(new DirectoryItem(station, IsInMyList(station)));
                }
            }

            if (_results.Count == 0)
            {
                SetDirectoryStatus(Loc.T("NoResults"), busy: false, retry: null);
            }
            else
            {
                HideDirectoryStatus();
            }
        }
        catch (OperationCanceledException)
        {
            // A newer search replaced this one.
        }
        catch (Exception)
        {
            // A failure that arrives after a newer search started is ignored.
            if (cts.IsCancellationRequested) { return; }
            // With nothing shown yet, a retry starts over; with results on screen, it fetches the
            // missing page and keeps them.
            if (_results.Count == 0)
            {
                SetDirectoryStatus(Loc.T("StationsFailed"), busy: false, retry: () => Search(reset: true));
            }
            else
            {
                SetDirectoryStatus(Loc.T("StationsFailed"), busy: false, retry: () => Search(reset: false));
            }
        }
        finally
        {
            if (ReferenceEquals(_searchCts, cts))
            {
                ShowMoreButton.IsEnabled = true;
                UpdateResultsFooter();
            }
        }
    }

    /// <summary>
    /// A directory station counts as saved when a saved station has its id or the same stream URL.
    /// </summary>
    private bool IsInMyList(DirectoryStation station) =>
        _stations.Any(s => (s.DirectoryId != null && s.DirectoryId == station.Uuid) || SameUrl(s.Url, station.PlayableUrl));

    private void RefreshAddedFlags()
    {
        foreach (var item in _results)
        {
            item.IsAdded = IsInMyList(item.Source);
        }
    }

    /// <summary>
    /// The count follows the result list and "Show more" follows _hasMore; the footer is hidden
    /// while there are no results.
    /// </summary>
    private void UpdateResultsFooter()
    {
        if (ResultsFooter == null) { return; }
        ResultsFooter.Visibility = _results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultsCount.Text = Loc.F("ResultsCount", _results.Count);
        ShowMoreButton.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the status panel with an optional spinner, message and retry button; the margin
    /// separates a message from the spinner above it.
    /// </summary>
    private void SetDirectoryStatus(string? message, bool busy, Action? retry)
    {
        _retry = retry;
        DirectoryStatus.Visibility = Visibility.Visible;
        DirectorySpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        DirectoryMessage.Text = message ?? "";
        DirectoryMessage.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        DirectoryMessage.Margin = busy ? new Thickness(0, 8, 0, 0) : new Thickness(0);
        DirectoryRetry.Visibility = retry != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideDirectoryStatus()
    {
        // The retry action is cleared together with the panel, so the retry button cannot run a
        // stale action.
        _retry = null;
        DirectoryStatus.Visibility = Visibility.Collapsed;
    }

    private void DirectoryAdd_Click(object sender, RoutedEventArgs e)
    {
        // Already-added items are ignored, so a double click cannot add twice.
        if ((sender as FrameworkElement)?.DataContext is not DirectoryItem item || item.IsAdded) { return; }
        // Added without playing; the station is only selected if the player has none.
        AddStation(item.Name, item.Source.PlayableUrl, item.Source.Uuid, play: false);
        item.IsAdded = true;
    }

    // MARK: - Country picker

    private void CountryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_countries == null) { return; }
        var lang = Loc.Language;
        var culture = new CultureInfo(lang == "sl" ? "sl-SI" : lang == "de" ? "de-DE" : "en-US");
        var comparer = StringComparer.Create(culture, ignoreCase: true);
        _countryItems = _countries
            .Select(c => new CountryItem
            {
                Code = c.Code,
                Name = CountryNames.Get(c.Code, lang),
                Count = c.StationCount.ToString("N0", culture),
                IsSelected = c.Code == _country,
            })
            .OrderBy(c => c.Name, comparer)
            .ToList();

        CountryFilterBox.Text = "";
        CountryList.ItemsSource = _countryItems;
        ShowView(View.Country);
        FocusLater(CountryFilterBox);

        // The selected country is above the fold only by luck; find it directly.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var selected = _countryItems.FirstOrDefault(c => c.IsSelected);
            if (selected == null) { CountryScroll.ScrollToTop(); return; }
            if (CountryList.ItemContainerGenerator.ContainerFromItem(selected) is FrameworkElement element)
            {
                // The rectangle reaches 120 units above the row and 280 in height, so the selected
                // country lands with neighbours around it rather than at the very edge.
                element.BringIntoView(new Rect(0, -120, 1, 280));
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Matches a name ignoring case and accents, or a two-letter code exactly, so "osterreich"
    /// finds "Österreich" and "at" finds both code AT and every name containing "at".
    /// </summary>
    private void CountryFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholders();
        var query = CountryFilterBox.Text.Trim();
        if (query.Length == 0)
        {
            CountryList.ItemsSource = _countryItems;
            return;
        }
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        CountryList.ItemsSource = _countryItems
            .Where(c => compare.IndexOf(c.Name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
                || string.Equals(c.Code, query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        CountryScroll.ScrollToTop();
    }

    private void CountryFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) { return; }
        // Enter picks the first country currently listed, so typing a unique name and pressing
        // Enter selects it.
        var first = (CountryList.ItemsSource as IEnumerable<CountryItem>)?.FirstOrDefault();
        if (first != null) { SelectCountry(first.Code); }
        e.Handled = true;
    }

    private void Country_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CountryItem country)
        {
            SelectCountry(country.Code);
        }
    }

    /// <summary>
    /// The choice is saved for next time and the directory reloads from the first page for that
    /// country.
    /// </summary>
    private void SelectCountry(string code)
    {
        _country = code;
        Settings.LastCountry = code;
        _app.SaveSoon();
        UpdateCountryButton();
        ShowView(View.Directory);
        FocusLater(SearchBox);
        Search(reset: true);
    }

    // MARK: - Support and Privacy

    private void Support_Click(object sender, RoutedEventArgs e) => ContactSupport();
    private void PrivacyWeb_Click(object sender, RoutedEventArgs e) => OpenUrl(PrivacyUrl);

    /// <summary>
    /// The body opens with blank lines so the user writes above the separator and the build
    /// details; if no mail handler opens, the support page is tried instead.
    /// </summary>
    private void ContactSupport()
    {
        // Version and system details, so an e-mail alone identifies the build.
        string context = "\r\n\r\n\r\n---\r\n" +
                         "Lorsalio " + UpdateService.CurrentVersion +
                         (StartupManager.IsPackaged ? " (Microsoft Store)" : "") + "\r\n" +
                         UpdateService.WindowsDescription();
        if (!OpenUrl(SupportMail + "&body=" + Uri.EscapeDataString(context)))
        {
            OpenUrl(SupportPage);
        }
    }

    /// <summary>
    /// Opens the address with the system's default handler; a failure is logged and reported as
    /// false so the caller can fall back.
    /// </summary>
    private static bool OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return false;
        }
    }

    // MARK: - Updates

    private bool _updateMessageShown;

    /// <summary>
    /// Runs on each opening and when the update service reports a change. While _updateMessageShown
    /// is set, a manual check or install owns the banner and this returns; a version the user
    /// dismissed stays hidden.
    /// </summary>
    private void RefreshUpdateBanner()
    {
        var updates = _app.Updates;
        if (updates == null) { UpdateBanner.Visibility = Visibility.Collapsed; return; }
        if (updates.IsInstalling || _updateMessageShown) { return; }

        var info = updates.Available;
        if (info != null && info.Version != Settings.DismissedUpdateVersion)
        {
            ShowUpdateAvailable(info);
        }
        else
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowUpdateAvailable(UpdateInfo info)
    {
        SetUpdateBanner(
            Loc.F("UpdateAvailable", info.Version),
            info.Notes,
            Loc.T("UpdateNow"),
            busy: false);
    }

    /// <summary>
    /// A null button text hides the button; while busy, the button is disabled and the close
    /// control hidden, so a check or install cannot be dismissed halfway.
    /// </summary>
    private void SetUpdateBanner(string text, string? notes, string? buttonText, bool busy)
    {
        UpdateText.Text = text;
        UpdateNotes.Text = notes ?? "";
        UpdateNotes.Visibility = string.IsNullOrEmpty(notes) ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.Content = buttonText ?? "";
        UpdateButton.Visibility = buttonText != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.IsEnabled = !busy;
        UpdateSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateClose.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        UpdateClose.ToolTip = Loc.T("Dismiss");
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows a busy banner, records the check time, and leaves the result on the banner until the
    /// user closes it.
    /// </summary>
    private async void CheckForUpdates()
    {
        var updates = _app.Updates;
        if (updates == null || updates.IsInstalling) { return; }

        _updateMessageShown = true;
        SetUpdateBanner(Loc.T("CheckingUpdates"), notes: null, buttonText: null, busy: true);
        try
        {
            var info = await updates.CheckAsync();
            Settings.LastUpdateCheck = DateTime.UtcNow.ToString("o");
            _app.SaveSoon();
            if (info != null)
            {
                Settings.DismissedUpdateVersion = null;     // a check that finds one is an explicit request
                ShowUpdateAvailable(info);
            }
            else
            {
                SetUpdateBanner(
                    Loc.F("UpToDate", UpdateService.CurrentVersion),
                    notes: null,
                    buttonText: null,
                    busy: false);
            }
        }
        catch (Exception)
        {
            SetUpdateBanner(Loc.T("UpdateCheckFailed"), notes: null, buttonText: null, busy: false);
        }
    }

    /// <summary>
    /// Download progress arrives as a percentage through Progress, which reports on the UI thread
    /// here and rewrites the banner text; the app quits once the download and launch call returns.
    /// </summary>
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var updates = _app.Updates;
        var info = updates?.Available;
        if (info == null || updates!.IsInstalling) { return; }

        _updateMessageShown = true;
        SetUpdateBanner(Loc.F("UpdateDownloading", 0), notes: null, buttonText: null, busy: true);
        var progress = new Progress<int>(p =>
        {
            UpdateText.Text = Loc.F("UpdateDownloading", p);
        });

        try
        {
            await updates.DownloadAndRunAsync(info, progress);
            _app.Quit();
        }
        catch (OperationCanceledException)
        {
            // A cancelled or failed download puts the install button back, so the user can try
            // again.
            SetUpdateBanner(Loc.T("UpdateCancelled"), notes: null, buttonText: Loc.T("UpdateNow"), busy: false);
        }
        catch (Exception ex)
        {
            App.Log(ex);
            SetUpdateBanner(Loc.T("UpdateFailed"), notes: null, buttonText: Loc.T("UpdateNow"), busy: false);
        }
    }

    private void UpdateClose_Click(object sender, RoutedEventArgs e)
    {
        var updates = _app.Updates;
        // Only a banner offering an install records its version as dismissed; closing a status
        // message such as "up to date" stores nothing.
        if (updates?.Available is { } info && UpdateButton.Visibility == Visibility.Visible)
        {
            Settings.DismissedUpdateVersion = info.Version;
            _app.SaveSoon();
        }
        // Clearing the flag lets RefreshUpdateBanner show background results again.
        _updateMessageShown = false;
        UpdateBanner.Visibility = Visibility.Collapsed;
    }
}
