using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Lorsalio.Core;
using Lorsalio.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Lorsalio;

/// <summary>
/// The start: settings, player, updates, the one panel, the tray icon and power events.
/// </summary>
public partial class App : Application
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsalio");
    private static readonly string SettingsPath = Path.Combine(Folder, "settings.json");
    private static readonly string LogPath = Path.Combine(Folder, "log.txt");

    /// <summary>The one shared client: directory, link check, track polling and updates.</summary>
    public static HttpClient Http { get; } = CreateHttp();

    public AppSettings Settings { get; private set; } = null!;
    public PlayerService Player { get; private set; } = null!;
    /// <summary>Null in a packaged app, which the store updates.</summary>
    public UpdateService? Updates { get; private set; }

    private MainWindow _window = null!;
    private Forms.NotifyIcon _tray = null!;
    private readonly DispatcherTimer _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lorsalio/" + UpdateService.CurrentVersion);
        return http;
    }

    /// <summary>Appends to the log file; never throws.</summary>
    public static void Log(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(LogPath, DateTime.Now.ToString("o") + " " + ex + Environment.NewLine);
        }
        catch
        {
            // Nowhere left to report it.
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        bool firstStart = !File.Exists(SettingsPath);
        Settings = AppSettings.Load(SettingsPath);
        Loc.Apply(Settings.Language);

        Player = new PlayerService(Dispatcher, Http);
        // The panel's slider does not push the loaded volume; the player gets it here.
        Player.Volume = Settings.Volume;
        var last = Settings.Stations.FirstOrDefault(s => s.Id == Settings.LastStationId);
        if (last != null) { Player.Select(last); }

        Updates = StartupManager.IsPackaged ? null : new UpdateService(Http);

        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveNow();
        };

        _window = new MainWindow(this);

        _tray = new Forms.NotifyIcon
        {
            // The app's own icon art is missing; a stock system icon stands in.
            Icon = SystemIcons.Application,
            Text = "Lorsalio",
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true,
        };
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == Forms.MouseButtons.Left) { _window.ToggleFromTray(); }
        };
        _tray.BalloonTipClicked += (_, _) => _window.ShowAtTray();
        _tray.ContextMenuStrip.Opening += TrayMenu_Opening;

        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        if (!e.Args.Contains(StartupManager.AutostartArg)) { _window.ShowAtTray(); }
        if (firstStart)
        {
            _tray.ShowBalloonTip(10000, Loc.T("TrayTipTitle"), Loc.T("TrayTip"), Forms.ToolTipIcon.Info);
            // Written now, so the tip belongs to the very first start only.
            SaveSoon();
        }

        if (Updates != null)
        {
            _updateTimer.Tick += (_, _) => CheckForUpdatesDaily();
            _updateTimer.Start();
            CheckForUpdatesDaily();
        }
    }

    /// <summary>
    /// Built as it opens, so it follows the language and the list.
    /// </summary>
    private void TrayMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var menu = _tray.ContextMenuStrip!;
        menu.Items.Clear();
        menu.Items.Add(Loc.T("OpenApp"), null, (_, _) => _window.ShowAtTray());
        var favorites = Settings.Stations.Where(s => s.Favorite).ToList();
        if (favorites.Count > 0)
        {
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(new Forms.ToolStripMenuItem(Loc.T("Favorites")) { Enabled = false });
            foreach (var station in favorites)
            {
                // An ampersand in a station name would otherwise read as an access key.
                menu.Items.Add((station.Name ?? "").Replace("&", "&&"), null, (_, _) => _window.PlayStation(station));
            }
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Loc.T("Quit"), null, (_, _) => Quit());
        // An empty strip starts out cancelled; it has items now.
        e.Cancel = false;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Raised on a system thread; the player lives on the UI thread.
        if (e.Mode == PowerModes.Suspend) { Dispatcher.BeginInvoke(new Action(Player.OnSuspend)); }
        else if (e.Mode == PowerModes.Resume) { Dispatcher.BeginInvoke(new Action(Player.OnResumeFromSleep)); }
    }

    /// <summary>
    /// At start-up and then hourly; asks the feed only when the last check is over a day old.
    /// </summary>
    private async void CheckForUpdatesDaily()
    {
        if (Updates == null) { return; }
        if (DateTime.TryParse(Settings.LastUpdateCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
            && DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromDays(1))
        {
            return;
        }
        try
        {
            var info = await Updates.CheckAsync();
            Settings.LastUpdateCheck = DateTime.UtcNow.ToString("o");
            SaveNow();
            if (info != null && info.Version != Settings.DismissedUpdateVersion)
            {
                _tray.ShowBalloonTip(10000, Loc.F("UpdateAvailable", info.Version), Loc.T("UpdateTipText"), Forms.ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    /// <summary>Saves a moment later; a burst of changes writes once.</summary>
    public void SaveSoon()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        try { Settings.Save(SettingsPath); }
        catch (Exception ex) { Log(ex); }
    }

    public void SetLanguage(string language)
    {
        Settings.Language = language;
        SaveSoon();
        Loc.Apply(language);
    }

    public void Quit()
    {
        _saveTimer.Stop();
        SaveNow();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _tray.Visible = false;
        _tray.Dispose();
        Player.Dispose();
        Shutdown();
    }
}
