/*
 * Runs the tray app on the UI dispatcher: Start loads config, starts the licence timer, creates a
 * hidden message window, tray and pause hotkey, then configures and starts the engine; Exit saves
 * and tears these down once. Engine events are posted to the dispatcher, and live touch frames are
 * coalesced so the settings window draws only the newest. Changes go through Config.Settings, then
 * SaveSoon debounces the write and Reconfigure hands settings, Pro and pause state to the engine.
 * LicenceChanged keeps engine, tray and window in step with the licence, and paid copies check for
 * and install updates through one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Threading;
using PadPilot.Core;
using PadPilot.Shell;
using PadPilot.UI;

namespace PadPilot;

internal sealed class PadPilotApp
{
    /// <summary>
    /// Reads through to Config.Settings every time, so replacing Config in Start or Config.Settings
    /// in ApplySettings is seen by every later reader without re-wiring.
    /// </summary>
    public Settings Settings => Config.Settings;

    /// <summary>
    /// Starts as a fresh AppConfig and is replaced by the loaded one at the beginning of Start;
    /// anything read before that sees defaults.
    /// </summary>
    public AppConfig Config { get; private set; } = new();

    /// <summary>Problems found the last time the hotkeys were registered.</summary>
    public List<string> HotkeyProblems { get; } = [];

    /// <summary>
    /// The id given to RegisterHotKey and UnregisterHotKey and matched against wParam in WndProc;
    /// all three must agree.
    /// </summary>
    private const int PauseHotkeyId = 1;
    private readonly Dispatcher _ui;
    /// <summary>
    /// Debounce timer behind SaveSoon: each restart pushes the save 400 ms further out, and the
    /// tick stops the timer so it fires only once.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;

    private HwndSource? _messages;
    private TrayIcon? _tray;
    private readonly Engine _engine = new();
    private uint _taskbarCreated;
    private bool _exiting;

    /// <summary>
    /// Newest live snapshot waiting for the UI, guarded by lock(_engine) together with _liveQueued,
    /// which is true while a dispatcher callback is already pending.
    /// </summary>
    private (TouchFrame Frame, PadInfo Pad, string Active)? _liveFrame;
    private bool _liveQueued;

    // Licence has to be noticed while the app is running: a trial often ends with it open.
    private Licence.State _licenceState;
    /// <summary>
    /// When CheckLicence last did its work; repeated ticks within 50 seconds of it do nothing.
    /// </summary>
    private System.DateTime _licenceChecked;
    /// <summary>The revocation list is fetched at most this often.</summary>
    internal const double RevocationsEveryHours = 1;
    /// <summary>
    /// MinValue makes the first CheckLicence of a paid run fetch revocations straight away.
    /// </summary>
    private System.DateTime _revocationsChecked = System.DateTime.MinValue;
    /// <summary>
    /// Held true while CheckForUpdate runs, so a manual check and the delayed automatic one can't
    /// overlap.
    /// </summary>
    private bool _checkingForUpdate;
    /// <summary>
    /// One client for checks and downloads; its 10-minute timeout bounds a download, while checks
    /// carry their own 20-second token.
    /// </summary>
    private static readonly System.Net.Http.HttpClient UpdateHttp = CreateUpdateClient();

    public PadPilotApp(Dispatcher ui)
    {
        _ui = ui;
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background, ui)
            { Interval = System.TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };

        // Engine events are posted with BeginInvoke because their handlers touch windows and
        // settings owned by the dispatcher thread; Live is the exception and does its own hand-off
        // in OnLive.
        _engine.Happened += note => _ui.BeginInvoke(() => OnGesture(note));
        _engine.Problem += text => _ui.BeginInvoke(() => OnProblem(text));
        _engine.Live += OnLive;
        _engine.DevicesChanged += () => _ui.BeginInvoke(() =>
        {
            // Presence is recomputed and acted on only when it differs from the stored value, so a
            // device event that leaves the answer the same doesn't log or refresh anything.
            bool present = Engine.HasTouchpad();
            if (present == HasTouchpad) return;
            HasTouchpad = present;
            Log.Write(present ? "a touchpad was connected" : "the touchpad went away");
            _tray?.Update();
            SettingsWindow.Instance?.Reload();
        });
    }

    public IReadOnlyList<MonitorInfo> Monitors => Screens.Monitors();

    /// <summary>True when PadPilot Pro's gestures and actions may run.</summary>
    public bool Pro => Licence.Paid && Licence.Current is Licence.State.Paid or Licence.State.Trial;

    /// <summary>True when the last device check found a Precision Touchpad.</summary>
    public bool HasTouchpad { get; private set; }

    public PadInfo Pad => _engine.Pad;

    // ---------------------------------------------------------------- startup

    public void Start(string[] args)
    {
        // Config comes first: the hotkey, the startup entry and Reconfigure below all read
        // Settings.
        Config = ConfigStore.Load(AppEnv.DataFolder);

        InitLicence();
        // The message window must exist before RegisterHotkeys, which binds the hotkey to
        // MessageHandle; without it that handle would be zero.
        CreateMessageWindow();
        HasTouchpad = Engine.HasTouchpad();
        _tray = new TrayIcon(this);
        RegisterHotkeys();
        // Configured before Start so the engine begins with the loaded settings, the licence level
        // from InitLicence and the saved pause state.
        Reconfigure();
        _engine.Start();

        // Keep the Run entry pointed at the installed copy (so asking to show
        // up at sign-in doesn't launch a second, temporary one), and take it
        // away in case that's what the last one had done.
        if (!AppEnv.Sandbox && Installer.IsInstalled)
            Integration.SetStartup(Settings.StartWithWindows, Installer.InstalledExe);

        Log.Write($"started: touchpad {(HasTouchpad ? "found" : "not found")}, " +
                  $"edition {(Licence.Paid ? "paid" : "free")}, licence {Licence.Current}");

        // Goes through SetPaused, which saves, reconfigures and toasts, unless the saved settings
        // already say paused, in which case it does nothing.
        if (args.Contains("--pause")) SetPaused(true);

        if (args.Contains("--settings"))
        {
            // The page is the argument after --page: for "--settings --page licence" it is
            // "licence"; with no --page, or --page as the last argument, it is null.
            OpenSettings(args.SkipWhile(a => a != "--page").Skip(1).FirstOrDefault());
        }
        else if (!Settings.TourShown && !AppEnv.OffScreen)
        {
            // First run: a calm, one-screen introduction. Shown once, never insisted on,
            // and skipped during automated runs.
            Settings.TourShown = true;
            // Marked shown and saved before the tour opens, so quitting during the tour doesn't
            // bring it back next launch.
            SaveSoon();
            // ApplicationIdle defers the tour until the start-up work already queued on the
            // dispatcher has run.
            _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () => TourWindow.Open(this));
        }

        // PADPILOT_SETUP_PREVIEW: the setup wizard over a real settings window, installing and
        // launching nothing. Queued, because Ask is modal and would hold the rest of Start.
        if (AppEnv.SetupPreview)
            _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { OpenSettings(); SetupWindow.Ask(); });

        // At most one of these toasts: a missing touchpad wins over the paused reminder, and in
        // off-screen runs only the paused one can appear.
        if (!HasTouchpad && !AppEnv.OffScreen)
            Toast("PadPilot didn't find a Precision Touchpad on this PC, so there are no gestures to read. It keeps watching in case one is connected.", glyph: "\uE7BA");
        else if (Settings.Paused)
            Toast("PadPilot is paused: your gestures are off until you resume.", "Resume", () => SetPaused(false), "\uE769");

        AnnounceTrialEnded();
        // Not awaited: CheckForUpdateSoon is async void and hands control back at its first await,
        // so start-up finishes immediately.
        CheckForUpdateSoon();
    }

    /// <summary>A second launch hands the app a request: open settings, pause, resume or exit.</summary>
    public void HandleCommand(string[] args)
    {
        // Commands are exclusive and checked in this order; any other arguments, or none, open
        // settings.
        if (args.Contains("--exit")) { Exit(); return; }
        if (args.Contains("--pause")) { SetPaused(true); return; }
        if (args.Contains("--resume")) { SetPaused(false); return; }
        OpenSettings(args.SkipWhile(a => a != "--page").Skip(1).FirstOrDefault());
    }

    public void Exit()
    {
        // Exit can be reached more than once, for example from a second launch's --exit, and
        // teardown must run only once.
        if (_exiting) return;
        _exiting = true;
        // Saves directly instead of through SaveSoon, because the debounce timer would never tick
        // after shutdown.
        SaveNow();
        Native.UnregisterHotKey(MessageHandle, PauseHotkeyId);
        _engine.Dispose();
        _tray?.Dispose();
        Log.Write("exit");
        System.Windows.Application.Current.Shutdown();
    }

    // ---------------------------------------------------------------- engine

    private void Reconfigure()
        => _engine.Configure(Settings, Pro, Settings.Paused);

    // ------------------------------------------------------------ plumbing

    private void CreateMessageWindow()
    {
        var parameters = new HwndSourceParameters("PadPilot")
        {
            WindowStyle = unchecked((int)(0x80000000)), // WS_POPUP, never shown
            Width = 0, Height = 0, PositionX = -32000, PositionY = -32000
        };
        // A hidden HwndSource gives the app a window handle for tray, hotkey and broadcast
        // messages without showing anything.
        _messages = new HwndSource(parameters);
        _messages.AddHook(WndProc);
        // Windows broadcasts this registered message when the taskbar is recreated; WndProc uses
        // it to put the tray icon back.
        _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
    }

    public nint MessageHandle => _messages?.Handle ?? System.IntPtr.Zero;

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The tray gets the first look; when it claims a message nothing else is checked.
        if (_tray?.HandleMessage(msg, wParam, lParam) == true)
        {
            handled = true;
            return System.IntPtr.Zero;
        }
        // RegisterWindowMessage returns 0 on failure, so message 0 must not be taken for the
        // broadcast; handled stays false so other hooks still see it.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            _tray?.Recreate();
            return System.IntPtr.Zero;
        }
        // Only the pause hotkey is registered, so WM_HOTKEY with any other id falls through; each
        // press toggles the paused state.
        if (msg == Native.WM_HOTKEY && (int)wParam == PauseHotkeyId)
        {
            SetPaused(!Settings.Paused);
            handled = true;
        }
        return System.IntPtr.Zero;
    }

    // ------------------------------------------------------------ reporting

    private void OnGesture(GestureNote note)
    {
        SettingsWindow.Instance?.Flash(note.Trigger);

        // A brightness change that reports a level always gets the level overlay, whatever
        // ShowFeedback says, and skips the note.
        if (note.Binding is { Kind: ActionKind.Adjust, Adjust: Adjust.Brightness }
            && note.Level is int level)
        {
            Overlay.ShowLevel(Actions.Glyph(note.Binding), "Brightness", level);
            return;
        }

        // Other feedback is opt-in; an Adjust gesture reports only when it starts, not on every
        // step, while other actions report each time.
        if (Settings.ShowFeedback && (note.Started || note.Binding.Kind != ActionKind.Adjust))
            Overlay.ShowNote(Actions.Glyph(note.Binding), note.Binding.Describe());
    }

    private string _lastProblem = "";
    /// <summary>
    /// With _lastProblem, lets OnProblem drop repeats of the same text.
    /// </summary>
    private System.DateTime _lastProblemAt = System.DateTime.MinValue;

    private void OnProblem(string text)
    {
        // The same complaint repeats as long as it persists; don't stack it.
        if (text == _lastProblem && (System.DateTime.Now - _lastProblemAt).TotalSeconds < 20) return;
        // The timestamp moves only when a toast is shown, so a problem that repeats nonstop
        // reappears about every 20 seconds: shown at t=0, dropped at t=15, shown again at t=21. A
        // different text always shows at once.
        _lastProblem = text;
        _lastProblemAt = System.DateTime.Now;
        Toast(text, "Settings", () => OpenSettings(), "\uE7BA");
    }

    private void OnLive(TouchFrame frame, PadInfo pad, string active)
    {
        // With no settings window there is nothing to draw, so frames are dropped before any
        // locking or queuing.
        if (!SettingsWindow.IsOpen) return;

        // Keep only the newest snapshot while the UI catches up.
        lock (_engine)
        {
            _liveFrame = (frame, pad, active);
            // A pending callback will pick up this newer frame, so only one dispatcher item is
            // queued however fast frames arrive; frames overwritten in between are never drawn.
            if (_liveQueued) return;
            _liveQueued = true;
        }

        _ui.BeginInvoke(DispatcherPriority.Render, () =>
        {
            (TouchFrame Frame, PadInfo Pad, string Active)? latest;
            lock (_engine)
            {
                latest = _liveFrame;
                // Clearing the flag under the same lock that stores frames means a frame arriving
                // after this point queues a fresh callback rather than being lost.
                _liveQueued = false;
            }
            if (latest is { } v)
                SettingsWindow.Instance?.ShowTouches(v.Frame, v.Pad, v.Active);
        });
    }

    // ------------------------------------------------------------- actions

    /// <summary>
    /// Test button. Pro items are allowed to be tried, but without an active trial
    /// the app explains rather than mimics.
    /// </summary>
    public void Test(string trigger, Binding binding)
    {
        // Without Pro, a Pro trigger or binding gets an offer toast instead of running; free items
        // are tested directly.
        if (!Pro && (Features.IsProTrigger(trigger) || Features.IsProBinding(binding)))
        {
            Toast("That's part of PadPilot Pro.", "See Pro", () => OpenSettings("licence"), "\uE735");
            return;
        }
        _engine.Test(trigger, binding);
    }

    /// <summary>Gestures that Windows or a touchpad utility already use.</summary>
    public List<WindowsGestures.Clash> Clashes()
        => WindowsGestures.Find(Settings, Pro);

    /// <summary>Pause / resume touchpad gestures.</summary>
    public void SetPaused(bool paused)
    {
        // No-op when already in the requested state, so repeated hotkey presses or commands for
        // the same state don't save, reconfigure or toast twice.
        if (Settings.Paused == paused) return;
        Settings.Paused = paused;
        SaveSoon();
        Reconfigure();
        // Release is called only when pausing, and only after Reconfigure has told the engine it
        // is paused.
        if (paused) _engine.Release();
        _tray?.Update();
        SettingsWindow.Instance?.Reload();
        Toast(paused
                ? "Gestures are paused. Your touchpad works as Windows makes it, nothing more."
                : "Gestures are back on.",
              paused ? "Resume" : null, paused ? (() => SetPaused(false)) : null,
              paused ? "\uE769" : "\uE768");
    }

    public void ApplySettings(Settings settings)
    {
        // These comparisons must come before Config.Settings is replaced, because Settings reads
        // through to it; afterwards old and new would be the same object.
        bool hotkeyChanged = settings.PauseHotkey != Settings.PauseHotkey;
        bool startChanged = settings.StartWithWindows != Settings.StartWithWindows;
        bool pauseChanged = settings.Paused != Settings.Paused;

        // Tidy's result, not the argument, is what gets stored and used from here on.
        Config.Settings = settings.Tidy();
        SaveSoon();

        if (hotkeyChanged) RegisterHotkeys();
        if (startChanged && !AppEnv.Sandbox)
            Integration.SetStartup(Settings.StartWithWindows, Installer.IsInstalled ? Installer.InstalledExe : Installer.ExePath);

        Reconfigure();

        // Unlike SetPaused, this path shows no toast and doesn't reload the settings window.
        if (pauseChanged)
        {
            if (Settings.Paused) _engine.Release();
            _tray?.Update();
        }
    }

    private void RegisterHotkeys()
    {
        // Rebuilt on each registration, so the list only describes the current hotkey.
        HotkeyProblems.Clear();
        var handle = MessageHandle;
        // The old registration is removed first so a changed key replaces it; an empty hotkey or a
        // sandbox run then leaves none registered.
        Native.UnregisterHotKey(handle, PauseHotkeyId);

        var h = Hotkey.Parse(Settings.PauseHotkey);
        if (h.IsEmpty || AppEnv.Sandbox) return;

        // MOD_NOREPEAT keeps a held key from sending repeated WM_HOTKEY messages that would toggle
        // pause back and forth; for example, a Ctrl+Alt hotkey gives MOD_NOREPEAT | MOD_CONTROL |
        // MOD_ALT plus its virtual key.
        uint mods = Native.MOD_NOREPEAT
            | (h.Ctrl ? Native.MOD_CONTROL : 0)
            | (h.Alt ? Native.MOD_ALT : 0)
            | (h.Shift ? Native.MOD_SHIFT : 0)
            | (h.Win ? Native.MOD_WIN : 0);
        // Registration fails when the combination is already taken; the problem is recorded in
        // HotkeyProblems and the app runs on without the hotkey.
        if (!Native.RegisterHotKey(handle, PauseHotkeyId, mods, (uint)h.VirtualKey))
        {
            HotkeyProblems.Add($"Pause ({h}) is already used by another app.");
            Log.Write($"hotkey {h} refused");
        }
    }

    // ------------------------------------------------------------------ ui

    public void OpenSettings(string? page = null) => SettingsWindow.Open(this, page);

    public void Toast(string text, string? actionLabel = null,
        System.Action? action = null, string glyph = "\uE946")
        => _ui.BeginInvoke(() => ToastWindow.Pop(this, text, actionLabel, action, glyph));

    public void SaveSoon()
    {
        // Stop then Start restarts the 400 ms countdown: three calls 100 ms apart give a single
        // save 400 ms after the last.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        // Only file-system and permission failures are caught and logged; the in-memory settings
        // are kept, and a later save writes them again.
        try { ConfigStore.Save(AppEnv.DataFolder, Config); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        { Log.Write("save", ex); }
    }

    public void OpenDataFolder() => OpenLink(AppEnv.DataFolder);

    public void OpenLink(string target)
    {
        try
        {
            // UseShellExecute lets the shell choose the handler, so a folder opens in the file
            // browser and a web address in the default browser.
            using var p = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception
                                             or System.InvalidOperationException)
        { Toast("Couldn't open " + target); }
    }

    // ------------------------------------------------------------- licence

    private void InitLicence()
    {
        // registerHandler is false for sandbox runs, the same split used elsewhere to keep test
        // runs off the real machine.
        Licence.Init(AppEnv.DataFolder, registerHandler: !AppEnv.Sandbox);
        _licenceState = Licence.Current;
        _licenceChecked = System.DateTime.Now;

        // Noticing that the trial has ended matters: the running engine has to
        // stop the moment it expires, and that's a timer job, not a click.
        var timer = new DispatcherTimer(DispatcherPriority.Background, _ui)
            { Interval = System.TimeSpan.FromMinutes(1) };
        // The timer is never stopped; it ticks for the whole run and each tick goes through
        // CheckLicence's own throttles.
        timer.Tick += (_, _) => CheckLicence();
        timer.Start();
    }

    private async void CheckLicence()
    {
        // Only the paid edition has licence state to follow; free copies return at once.
        if (!Licence.Paid) return;
        // 50 rather than 60 seconds, so a one-minute tick that arrives slightly early still runs.
        if ((System.DateTime.Now - _licenceChecked).TotalSeconds < 50) return;
        _licenceChecked = System.DateTime.Now;

        // Revocations are fetched off the internet, so not every minute.
        if ((System.DateTime.Now - _revocationsChecked).TotalHours >= RevocationsEveryHours)
        {
            // Stamped before the await, so a tick arriving while the fetch is still running
            // doesn't start a second one.
            _revocationsChecked = System.DateTime.Now;
            await Licence.RefreshRevocationsAsync();
        }
        // Runs after every check, fetched or not, because a trial can expire by time alone;
        // LicenceChanged does nothing unless the state differs.
        LicenceChanged();
    }

    /// <summary>Fetches the revocation list now.</summary>
    public async void CheckRevocationsNow()
    {
        if (!Licence.Paid) return;
        // Stamping here also pushes back the timer's next hourly fetch; LicenceChanged runs only
        // when the refresh returns true.
        _revocationsChecked = System.DateTime.Now;
        if (await Licence.RefreshRevocationsAsync()) LicenceChanged();
    }

    /// <summary>The licence changed; if that changes what the app may run, say so.</summary>
    internal void LicenceChanged()
    {
        var now = Licence.Current;
        // Only transitions act, so the toast and reconfigure happen once per change, not on every
        // tick.
        if (now == _licenceState) return;
        _licenceState = now;
        Log.Write($"licence: {now}");
        // Only a move to Expired is announced; Revoked chooses between the withdrawn-key and
        // ended-trial wording.
        if (now == Licence.State.Expired)
            Toast(Licence.Revoked
                    ? "This PC's PadPilot licence key was withdrawn, so the Pro gestures and actions are off. The free ones keep working."
                    : "Your PadPilot Pro trial has ended. Edges, corners and the 3/4-finger presets keep working; a licence key brings the rest back.",
                  "Buy PadPilot", () => OpenSettings("licence"), "\uE735");
        // Reconfigure recomputes Pro from the new state, so the engine drops or regains Pro
        // gestures straight away.
        Reconfigure();
        _tray?.Update();
        SettingsWindow.Instance?.Reload();
    }

    /// <summary>Told plainly, once, if this edition's Pro gestures and actions have rested.</summary>
    private bool UsesPro => Settings.ThreeFingerDrag || Settings.Profiles.Count > 0
                            || Settings.Bindings.Values.Any(Features.IsProBinding);

    private void AnnounceTrialEnded()
    {
        // Shown at start-up only when the paid edition is expired and the settings actually use
        // something Pro: three-finger drag, profiles, or a Pro binding.
        if (!Licence.Paid || Licence.Current != Licence.State.Expired || !UsesPro) return;
        Toast("Your PadPilot Pro trial has ended, so your Pro gestures and actions rest for now.",
              "Buy PadPilot", () => OpenSettings("licence"), "\uE735");
    }

    /// <summary>Checks a key the person pasted into Settings.</summary>
    public (string? Holder, string Error) ActivateLicence(string key)
    {
        // A non-null holder means the key was accepted; on failure, error carries the reason and
        // nothing else happens here.
        var (holder, error) = Licence.Activate(key);
        if (holder is not null)
        {
            Log.Write("licence activated");
            // LicenceChanged updates the cached state, engine, tray and settings window before the
            // thank-you toast.
            LicenceChanged();
            Toast($"Thank you, {holder}! PadPilot Pro is yours for good on this PC.", glyph: "\uE735");
        }
        return (holder, error);
    }

    /// <summary>The buy page, opened with the browser.</summary>
    public void OpenBuyPage()
    {
        // With no payment link configured, the buy action falls back to the contact link.
        if (Licence.PaymentLink.Length == 0) { OpenLicenceLink(whatsApp: true); return; }
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(Licence.BuyLink()) { UseShellExecute = true });
        }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception
                                             or System.InvalidOperationException)
        {
            // If the browser can't be launched, the toast spells out the payment details so the
            // person can carry on by hand.
            Toast("Couldn't open the payment page. Open " + Licence.PaymentLink +
                  " in your browser, or pay by UPI " + Licence.UpiId + " and message us.");
        }
    }

    /// <summary>WhatsApp or email, opened with the browser.</summary>
    public void OpenLicenceLink(bool whatsApp)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(Licence.ContactLink(whatsApp))
                    { UseShellExecute = true });
        }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception
                                              or System.InvalidOperationException)
        {
            // On failure the toast names the address to write to instead.
            Toast($"Couldn't open {(whatsApp ? "WhatsApp" : "your email")}. Write to " +
                  $"{(whatsApp ? "WhatsApp " + Licence.WhatsApp : Licence.Email)} instead.");
        }
    }

    // ------------------------------------------------------------ updates

    private static System.Net.Http.HttpClient CreateUpdateClient()
    {
        var client = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMinutes(10) };
        // Every request identifies itself with the running version, e.g. PadPilot/1.2.3.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PadPilot/" + AppEnv.Version);
        return client;
    }

    /// <summary>
    /// Quietly, at most once a day, after the app is up. Silent if there's nothing newer or
    /// the network isn't available: a background check must never pop an error box.
    /// </summary>
    private async void CheckForUpdateSoon()
    {
        // Updates are a paid edition's feature: a free PC never compares versions or downloads.
        if (!Licence.Paid) return;
        if (!Updater.CanCheck) return;
        // A test run (another data folder) must not reach the network unless
        // PADPILOT_UPDATE_URL points it at a local server.
        if (AppEnv.Sandbox && Environment.GetEnvironmentVariable("PADPILOT_UPDATE_URL") is null)
            return;
        if (!Config.Settings.AutoUpdateCheck) return;
        // Once a day: a check stamped today skips this launch. LastUpdateCheck is written only
        // after a successful response, so a failed check is retried next launch.
        if (Config.LastUpdateCheck is { } last && last.Date == System.DateTime.Today) return;

        // Keeps the network request out of start-up; CheckForUpdate repeats the licence checks
        // itself after the wait.
        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(45)); // after start-up
        await CheckForUpdate(userInitiated: false);
    }

    /// <summary>Asks the update server, and offers the new version if there is one.</summary>
    public async System.Threading.Tasks.Task CheckForUpdate(bool userInitiated)
    {
        // Automatic checks stay silent; only a check the person asked for gets an explanatory
        // toast, here and in the branches below.
        if (!Licence.Paid)
        {
            if (userInitiated) Toast("The free edition of PadPilot doesn't update itself.");
            return;
        }
        if (!Updater.CanCheck)
        {
            if (userInitiated)
                Toast("Updates need a valid licence key. Enter yours in Settings > Licence.");
            return;
        }
        // An overlapping request returns quietly, even a user-initiated one.
        if (_checkingForUpdate) return;
        _checkingForUpdate = true;
        try
        {
            // The 20-second limit covers the check only; running out surfaces as
            // TaskCanceledException, caught below with the network errors.
            using var limit = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(20));
            var info = await Updater.CheckAsync(UpdateHttp, Updater.ManifestUrl,
                System.Version.Parse(AppEnv.Version), limit.Token, key: Licence.UpdateKey);
            // Stamped only once CheckAsync returns without throwing, whether or not a newer
            // version exists.
            Config.LastUpdateCheck = System.DateTime.Now;
            SaveSoon();

            // A null result means nothing newer than the running version.
            if (info is null)
            {
                if (userInitiated) Toast("PadPilot " + AppEnv.Version + " is the latest version.");
                return;
            }
            Log.Write($"PadPilot {info.Version} is available");
            // ToString(3) gives major.minor.build, e.g. 1.2.3, and notes are added only when
            // present; the Update button captures info for InstallUpdate.
            Toast("PadPilot " + info.Version.ToString(3) + " is available." +
                  (info.Notes.Length > 0 ? " " + info.Notes : ""),
                  "Update", () => InstallUpdate(info));
        }
        catch (System.IO.InvalidDataException ex)
        {
            // A tampered or mis-signed manifest must not be offered, and not look like a network fault.
            Log.Write("update check: " + ex.Message);
            if (userInitiated) Toast("The update information couldn't be verified, so it was ignored. Try again later.");
        }
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException
                                              or System.Text.Json.JsonException or System.FormatException)
        {
            // JSON can parse and still lack a required field (FormatException), and a manifest can be
            // truncated part-way (JsonException): still just "the update isn't there this time".
            Log.Write("update check", ex);
            if (userInitiated) Toast("Couldn't check for updates. Check your internet connection and try again.");
        }
        finally { _checkingForUpdate = false; }
    }

    /// <summary>Downloads, verifies, and starts the installer of the new version.</summary>
    public async void InstallUpdate(UpdateInfo info)
    {
        // Async void, started from the toast's button: failures of the listed kinds are caught
        // here and reported in a toast.
        Toast("Downloading PadPilot " + info.Version.ToString(3) + "...");
        try
        {
            // Downloads into a fixed PadPilot-Update folder under the temp directory, with the
            // same update key the check used.
            var path = await Updater.DownloadAsync(UpdateHttp, info,
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PadPilot-Update"),
                key: Licence.UpdateKey);
            Log.Write($"installing PadPilot {info.Version} from {path}");
            // The downloaded installer is started with --install; this method doesn't exit the
            // running app itself.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path, "--install") { UseShellExecute = true });
        }
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException or System.IO.IOException
                                              or System.IO.InvalidDataException or System.Threading.Tasks.TaskCanceledException
                                              or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Log.Write("update", ex);
            // The exception's own message follows a fixed lead-in.
            Toast("The update couldn't be installed. " + ex.Message);
        }
    }
}
