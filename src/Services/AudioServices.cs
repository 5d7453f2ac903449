/*
 * Plays radio station streams through a system MediaPlayer, manages login startup, and reads the
 * Windows theme settings. NativeMethods supplies Win32 calls and a DPI scale lookup. PlayerService
 * is driven by commands on the UI thread. Media and transport events arrive on other threads and
 * are posted back to the UI thread. Each command bumps a generation counter so that late events,
 * retry timers and metadata loops from an earlier session are ignored. StartupManager uses a
 * StartupTask when the app runs with a package identity, and otherwise a Run registry value.
 * SystemTheme reads the personalization DWORDs.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Lorsalio.Services
{
    internal static class NativeMethods
    {
        public struct POINT { public int X; public int Y; }
        public const int ASFW_ANY = -1;
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOACTIVATE = 0x0010, SWP_NOZORDER = 0x0004, SWP_NOSIZE = 0x0001;
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        public const int MDT_EFFECTIVE_DPI = 0;

        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Effective DPI scale (1.0 = 96 DPI) of the monitor under a
        /// physical-screen point; 1.0 when the system cannot answer.
        /// </summary>
        public static double ScaleAt(int x, int y)
        {
            try
            {
                uint dx, dy;
                var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
                // The scale is used only when the call succeeds and reports a non-zero DPI; for
                // example 144 DPI gives 1.5.
                if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dx, out dy) == 0 && dx > 0)
                    return dx / 96.0;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return 1.0;
        }
    }

    public sealed class PlayerService : IDisposable
    {
        /// <summary>A system where the native Media Foundation stack is missing
        /// or broken (e.g. stripped N editions) still gets a status instead of
        /// a crash; every media command then stays inert and reports Failed.</summary>
        public bool MediaUnavailable { get; private set; }
        readonly Dispatcher _ui;
        readonly HttpClient _http;
        readonly MediaPlayer _player;
        readonly DispatcherTimer _disconnectTimer;
        /// <summary>
        /// The current playback item is kept so that SetTrack can update its media overlay text
        /// while the stream plays.
        /// </summary>
        MediaPlaybackItem _item;
        /// <summary>
        /// Holds the cancellation source of the running metadata loop; StopMetadata swaps it out,
        /// cancels it and disposes it.
        /// </summary>
        CancellationTokenSource _metaCts;
        int _generation;                 // bumped on every command
        /// <summary>
        /// Counts reconnect attempts since the last time the session reached Playing, and is used
        /// as an index into RetryDelaysMs.
        /// </summary>
        int _retries;
        bool _wasPlayingBeforeSuspend;
        public event EventHandler StateChanged;
        public event EventHandler TrackChanged;
        public PlayerState State { get; private set; }
        public Core.Station Station { get; private set; }
        public string Track { get; private set; }
        public bool IsActive { get { return State == PlayerState.Playing || State == PlayerState.Connecting; } }
        public double Volume
        {
            get { return _player == null ? 0 : _player.Volume; }
            // The value is clamped into 0..1; for example 1.3 is stored as 1, and the setter is
            // ignored when there is no player.
            set { if (_player != null) _player.Volume = Math.Max(0, Math.Min(1, value)); }
        }

        static readonly TimeSpan DisconnectAfterPause = TimeSpan.FromSeconds(20);
        static readonly TimeSpan MetadataInterval = TimeSpan.FromSeconds(20);

        public PlayerService(Dispatcher ui, HttpClient http)
        {
            _ui = ui;
            _http = http;
            _disconnectTimer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = DisconnectAfterPause };
            // The tick stops the timer so it fires only once. It releases the stream but leaves
            // State as Paused, so a later Resume rebuilds the source through Play.
            _disconnectTimer.Tick += (s, e) => { _disconnectTimer.Stop(); ReleaseSource(); };
            try
            {
                var player = new MediaPlayer();
                player.AudioCategory = MediaPlayerAudioCategory.Media;
                player.AutoPlay = true;
                _player = player;
            }
            catch (Exception ex)
            {
                // Missing media stack: stay in a diagnosable state; every
                // signal handler below guards its own use of _player.
                _player = null;
                MediaUnavailable = true;
                App.Log(ex);
                // Returning here skips all event wiring, so no handler ever runs against a null
                // player.
                return;
            }
            _player.CommandManager.IsEnabled = true;
            // Transport play and pause buttons are marked handled and posted to the UI thread as
            // the ordinary commands.
            _player.CommandManager.PlayReceived += (s, e) => { e.Handled = true; Post(Resume); };
            _player.CommandManager.PauseReceived += (s, e) => { e.Handled = true; Post(Pause); };

            // Session/failure events fire on media threads: forward them to the UI
            // pinned to the generation that registered them, so tracks released by
            // the disconnect timer or by station switches cannot mutate the state.
            _player.PlaybackSession.PlaybackStateChanged += (s, e) =>
            {
                var state = s.PlaybackState;
                // The generation is read when the event fires. If any command bumps the generation
                // before the posted call runs, OnSessionState drops the event.
                int gen = _generation;
                Post(() => OnSessionState(state, gen));
            };
            _player.MediaFailed += (s, e) =>
            {
                int gen = _generation;
                Post(() => OnFailed(gen));
            };
        }

        // ---- public commands (UI thread only) -------------------------------

        /// <summary>Selects a station without starting playback (used for startup restore).</summary>
        public void Select(Core.Station station)
        {
            // An active stream is never replaced by a restore-time selection.
            if (IsActive) return;
            Station = station;
            SetTrack(null);
            SetState(PlayerState.Idle);
        }

        public void Play(Core.Station station)
        {
            if (station == null) return;
            _generation++;               // supersedes any stale session/error events
            // Starting a station again gives it a full reconnect budget.
            _retries = 0;
            Station = station;
            SetTrack(null);
            StartSource(station, _generation);
        }

        public void Toggle()
        {
            if (IsActive) Pause(); else Resume();
        }

        public void Resume()
        {
            // Resume always goes through Play, which works even after the disconnect timer has
            // released the source.
            if (Station != null) Play(Station);
        }

        public void Pause()
        {
            if (Station == null) return;
            // Bumping the generation makes pending session events, failure events and retry timers
            // of the paused stream obsolete.
            _generation++;
            StopMetadata();
            try { if (_player != null) _player.Pause(); } catch { }
            SetState(PlayerState.Paused);
            // Stopping before starting restarts the 20-second countdown, so repeated pauses push
            // the release back.
            _disconnectTimer.Stop();
            _disconnectTimer.Start();    // release the stream after 20 idle seconds
        }

        public void Stop()
        {
            _generation++;
            StopMetadata();
            _disconnectTimer.Stop();
            ReleaseSource();
            // Clearing Station makes a later Resume do nothing until another station is played.
            Station = null;
            SetTrack(null);
            SetState(PlayerState.Idle);
        }

        // ---- power ----------------------------------------------------------

        public void OnSuspend()
        {
            _wasPlayingBeforeSuspend = IsActive;
            // Pause sets State to Paused, and that is the state the wake-up timer checks for.
            if (_wasPlayingBeforeSuspend) Pause();
        }

        public void OnResumeFromSleep()
        {
            if (_wasPlayingBeforeSuspend && Station != null)
            {
                var station = Station;
                // Playback restarts 3 seconds after wake-up, and only if the player is still
                // paused on the same station object; any user command in the meantime takes
                // precedence.
                var t = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(3) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    if (State == PlayerState.Paused && ReferenceEquals(Station, station)) Play(station);
                };
                t.Start();
            }
            // The flag is cleared in every case, so a later wake-up cannot restart playback from
            // an old suspend.
            _wasPlayingBeforeSuspend = false;
        }

        // ---- implementation -------------------------------------------------

        /// <summary>Delays of the 3 reconnect attempts after a failure.</summary>
        static readonly int[] RetryDelaysMs = { 2000, 5000, 10000 };

        void StartSource(Core.Station station, int gen)
        {
            StopMetadata();
            _disconnectTimer.Stop();
            // Connecting is set before validation, so a bad URL or a missing player moves
            // Connecting to Failed.
            SetState(PlayerState.Connecting);
            Uri uri;
            if (_player == null || !Uri.TryCreate(station.Url, UriKind.Absolute, out uri))
            {
                SetState(PlayerState.Failed);
                return;
            }
            try
            {
                var item = new MediaPlaybackItem(MediaSource.CreateFromUri(uri));
                ApplyDisplay(item, station.Name, null);
                _item = item;
                _player.Source = item;   // releases the previous session (must not disconnect it)
                _player.Play();
            }
            catch (Exception)
            {
                SetState(PlayerState.Failed);
                return;
            }
            // Only Icecast/HTTP-metadata streams get ICY polling; HLS playlists
            // do not carry ICY metadata and are never polled.
            if (!uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                // The loop is bound to this generation and stops by itself once any command bumps
                // it.
                StartMetadata(uri, gen);
            }
        }

        void ReleaseSource()
        {
            try { if (_player != null) _player.Source = null; } catch { }
            // Clearing the item stops SetTrack from writing to the overlay of a released stream.
            _item = null;
        }

        void OnSessionState(MediaPlaybackState state, int gen)
        {
            if (gen != _generation) return;
            // Only a session the player is still trying to play is followed; paused, stopped and
            // failed states are never overwritten by media events.
            if (State == PlayerState.Paused || State == PlayerState.Idle || State == PlayerState.Failed) return;
            switch (state)
            {
                case MediaPlaybackState.Buffering:
                case MediaPlaybackState.Opening:
                    // A rebuffer during playback keeps Playing, so short stalls do not flicker
                    // back to Connecting.
                    if (State != PlayerState.Playing) SetState(PlayerState.Connecting);
                    break;
                case MediaPlaybackState.Playing:
                    _retries = 0;
                    SetState(PlayerState.Playing);
                    break;
            }
        }

        void OnFailed(int gen)
        {
            if (gen != _generation || Station == null) return;
            if (State == PlayerState.Paused || State == PlayerState.Idle) return;
            // Established session dropped (network blip / sleep) -> reconnect.
            // Generations and the attempt counter are instance fields, so
            // repeated failure events cannot stack retry chains.
            if ((State == PlayerState.Playing || _retries > 0) && _retries < RetryDelaysMs.Length)
            {
                int delay = RetryDelaysMs[_retries++];
                var station = Station;
                SetState(PlayerState.Connecting);
                StopMetadata();
                var t = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromMilliseconds(delay) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    // A retry keeps the same generation, so the check fails if any command ran
                    // during the delay, the station changed, or the state moved on.
                    if (gen == _generation && ReferenceEquals(Station, station) && State == PlayerState.Connecting)
                        StartSource(station, gen);
                };
                t.Start();
                return;
            }
            StopMetadata();
            ReleaseSource();
            SetState(PlayerState.Failed);
        }

        void StartMetadata(Uri uri, int gen)
        {
            StopMetadata();
            var cts = new CancellationTokenSource();
            _metaCts = cts;
            // The loop is fire-and-forget, and all of its expected exceptions are handled inside
            // it.
            MetadataLoop(uri, gen, cts.Token);
        }

        void StopMetadata()
        {
            var cts = _metaCts; _metaCts = null;
            // Cancelling before disposing wakes the pending delays; an ObjectDisposedException
            // seen afterwards is caught in the loop.
            if (cts != null) { try { cts.Cancel(); } catch { } cts.Dispose(); }
        }

        async void MetadataLoop(Uri uri, int gen, CancellationToken ct)
        {
            try
            {
                // The first probe waits 1.5 s after the stream starts.
                await Task.Delay(1500, ct);
                bool first = true;
                while (!ct.IsCancellationRequested && gen == _generation)
                {
                    Core.IcyResult result = null;
                    // The fetch runs on the thread pool. The loop was started on the UI thread, so
                    // the code after each await resumes on the dispatcher, where SetTrack and the
                    // generation checks run.
                    try { result = await Task.Run(() => Core.IcyMetadata.FetchAsync(_http, uri, ct), ct); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception) { result = null; }
                    if (ct.IsCancellationRequested || gen != _generation) return;
                    // ICY metadata unsupported or unreachable on the very first attempt:
                    // stop polling. A supported-but-silent first probe keeps polling.
                    if (first && (result == null || !result.Supported)) return;
                    first = false;
                    // A failed later poll keeps the last title, while a supported result replaces
                    // it, even with a null title.
                    if (result != null && result.Supported) SetTrack(result.Title);
                    await Task.Delay(MetadataInterval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        void SetTrack(string track)
        {
            if (track == Track) return;
            Track = track;
            // The overlay is updated only while an item and a station exist.
            if (_item != null && Station != null) ApplyDisplay(_item, Station.Name, track);
            var h = TrackChanged; if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>Row 1 = station name, row 2 = current "Artist - Title",
        /// IMediaPlaybackItem/SMTC display properties. Type must be Music or
        /// Windows renders only the title line.</summary>
        static void ApplyDisplay(MediaPlaybackItem item, string station, string track)
        {
            try
            {
                var props = item.GetDisplayProperties();
                props.Type = MediaPlaybackType.Music;
                // With track "A - B" on station "X", the title is "A - B" and the artist is "X";
                // with no track, the title is "X" and the artist is "Lorsalio".
                props.MusicProperties.Title = !string.IsNullOrEmpty(track) ? track : (station ?? "Lorsalio");
                props.MusicProperties.Artist = !string.IsNullOrEmpty(track) ? (station ?? "") : "Lorsalio";
                item.ApplyDisplayProperties(props);
            }
            catch { } // Cosmetic overlay only; nothing depends on it.
        }

        void SetState(PlayerState state)
        {
            // StateChanged fires only on a real transition, so repeated SetState calls with the
            // same state stay silent.
            if (State == state) return;
            State = state;
            var h = StateChanged; if (h != null) h(this, EventArgs.Empty);
        }

        void Post(Action action)
        {
            // BeginInvoke only queues the action, so the media-thread callback returns at once and
            // the action runs later on the UI thread.
            _ui.BeginInvoke(action);
        }

        public void Dispose()
        {
            // Disposal stops metadata polling and the disconnect timer before the player goes
            // away; any retry or wake-up timer that fires later hits the generation checks
            // instead.
            StopMetadata();
            _disconnectTimer.Stop();
            try { if (_player != null) _player.Dispose(); } catch { }
        }
    }

    public static class StartupManager
    {
        public const string TaskId = "LorsalioStartup";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "Lorsalio";
        /// <summary>Command-line marker of a login-initiated start.</summary>
        public const string AutostartArg = "--autostart";

        static bool? _packaged;
        /// <summary>MSIX package identity lets us use the official StartupTask;
        /// otherwise the HKCU\...\CurrentVersion\Run value.</summary>
        public static bool IsPackaged
        {
            get
            {
                if (_packaged == null)
                {
                    // Without a package identity, Package.Current throws, and the result is cached
                    // as false; the check runs only once per process.
                    try { _packaged = Package.Current != null && Package.Current.Id != null; }
                    catch { _packaged = false; }
                }
                return _packaged.Value;
            }
        }

        public static async Task<StartupStatus> GetStatusAsync()
        {
            try
            {
                if (IsPackaged)
                {
                    var task = await StartupTask.GetAsync(TaskId);
                    return Map(task.State);
                }
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return k != null && k.GetValue(ValueName) != null ? StartupStatus.Enabled : StartupStatus.Disabled;
            }
            catch { return StartupStatus.Unavailable; }
        }

        public static async Task<StartupStatus> SetEnabledAsync(bool enable)
        {
            // Unlike GetStatusAsync, this method does not catch errors, so StartupTask and
            // registry exceptions reach the caller.
            if (IsPackaged)
            {
                var task = await StartupTask.GetAsync(TaskId);
                // The enable request can still come back disabled by the user or by policy, and
                // that outcome is mapped and returned.
                if (enable) return Map(await task.RequestEnableAsync());
                task.Disable();
                return Map(task.State);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enable)
                {
                    string exe = Process.GetCurrentProcess().MainModule.FileName;
                    // The executable path is quoted so paths with spaces survive, and AutostartArg
                    // marks the launch as login-initiated.
                    k.SetValue(ValueName, "\"" + exe + "\" " + AutostartArg);
                }
                else k.DeleteValue(ValueName, false);
            }
            // In registry mode, the returned status is the requested one and is not read back.
            return enable ? StartupStatus.Enabled : StartupStatus.Disabled;
        }

        /// <summary>Opens Settings > Apps > Startup.</summary>
        public static void OpenStartupSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
            catch { }
        }

        static StartupStatus Map(StartupTaskState state)
        {
            switch (state)
            {
                case StartupTaskState.Enabled:
                case StartupTaskState.EnabledByPolicy: return StartupStatus.Enabled;
                case StartupTaskState.DisabledByUser: return StartupStatus.DisabledByUser;
                case StartupTaskState.DisabledByPolicy: return StartupStatus.DisabledByPolicy;
                // Plain Disabled and any other state map to Disabled.
                default: return StartupStatus.Disabled;
            }
        }
    }

    public static class SystemTheme
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>Whether Windows apps use the light color mode.</summary>
        public static bool AppsUseLightTheme { get { return Read("AppsUseLightTheme", true); } }
        /// <summary>
        /// When the value cannot be read, apps are assumed to use light mode and the system is
        /// assumed to use dark mode.
        /// </summary>
        public static bool SystemUsesLightTheme { get { return Read("SystemUsesLightTheme", false); } }
        static bool Read(string name, bool fallback)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Key, false))
                {
                    var v = k == null ? null : k.GetValue(name);
                    // Only integer (DWORD) values count, with non-zero meaning light; a missing
                    // key or any other type falls back.
                    if (v is int) return (int)v != 0;
                }
            }
            catch { }
            return fallback;
        }
    }
}
