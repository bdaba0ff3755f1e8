/*
 * Turns touchpad frames into actions. The Touchpad raises each frame on its own thread, and OnFrame
 * feeds it to the GestureRecognizer kept for the device that sent it, sized by that device's
 * PadInfo and told what is bound by the Resolver for the app in front. Fired events run their
 * binding once; Began, Adjusted and Ended drive an adjustment through a Stepper, one step at a time;
 * the drag events hold the left button and move the pointer. Keys and mouse buttons go out through
 * SendInput. Configure swaps in one snapshot of the settings, so the touchpad thread never sees half
 * of a change, and one lock keeps frames, Release and Test from running over each other.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PadPilot.Core;
using static PadPilot.Shell.Native;

namespace PadPilot.Shell;

/// <summary>
/// What a gesture just did, for the overlay and the settings page: Started marks the beginning of a
/// continuous gesture, and Level is the new brightness after a brightness step.
/// </summary>
public sealed record GestureNote(string Trigger, Binding Binding, int? Level, bool Started);

internal sealed class Engine : IDisposable
{
    /// <summary>Raised on the touchpad thread, or on the caller's thread for Test.</summary>
    public event Action<GestureNote>? Happened;
    /// <summary>Something a gesture asked for couldn't be done, in words for a toast.</summary>
    public event Action<string>? Problem;
    /// <summary>Every frame with the trigger being held, "" for none; raised on the touchpad thread.</summary>
    public event Action<TouchFrame, PadInfo, string>? Live;
    public event Action? DevicesChanged;

    /// <summary>
    /// Settings, Pro and pause as last configured. The Settings is a private copy, so an edit made
    /// on the UI thread afterwards can't change it under a frame that is reading it.
    /// </summary>
    private sealed record Configured(Settings Settings, bool Pro, bool Paused, Tuning Tuning);

    /// <summary>
    /// What the engine knows about one touchpad: its recognizer, the steppers and bindings of the
    /// adjustments it is running, and the app that was in front when the fingers landed.
    /// </summary>
    private sealed class Device
    {
        public readonly GestureRecognizer Recognizer = new();
        public Stepper Steps = new();
        /// <summary>The binding each running adjustment began with, by trigger.</summary>
        public readonly Dictionary<string, Binding> Running = new();
        public string? App;
        public bool Touching;
    }

    /// <summary>
    /// Brightness moves this many percent per step, as the volume keys move the volume; the two
    /// share a step size in Actions.
    /// </summary>
    private const int BrightnessStep = 2;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_TAB = 0x09, VK_LWIN = 0x5B;

    private readonly Touchpad _touchpad = new();
    /// <summary>
    /// Nothing runs until the first Configure, which PadPilotApp makes before Start.
    /// </summary>
    private volatile Configured _config = new(new Settings(), false, true, new Tuning());
    private volatile PadInfo _pad = new(100, 65, 5, true);
    /// <summary>
    /// Guards the devices, the held keys and buttons, and everything run from a frame or a Test.
    /// Private, because PadPilotApp locks the Engine object itself for its live-frame hand-off.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the PadInfo object the Touchpad hands with each frame, which stays the same for as
    /// long as the Touchpad keeps that device open. The table compares by reference, where PadInfo
    /// as a record would compare two same-sized pads equal, and lets a device's entry go once a
    /// device change has dropped its PadInfo.
    /// </summary>
    private readonly ConditionalWeakTable<PadInfo, Device> _devices = new();
    /// <summary>True while Alt is held for Adjust.Apps, from its first step to Ended or Release.</summary>
    private bool _altHeld;
    /// <summary>True from DragStarted to DragEnded or Release: the left button is down.</summary>
    private bool _dragging;
    /// <summary>Pointer travel under a whole pixel, carried so a slow drag still moves.</summary>
    private double _carryX, _carryY;
    private bool _brightnessTold;

    /// <summary>
    /// The process name of the app in front, for profiles. Tests replace it, so the Win32 lookup
    /// stays off their path.
    /// </summary>
    internal Func<string?> AppInFront { get; set; } = ForegroundApp;

    public Engine()
    {
        _touchpad.Frame += OnFrame;
        _touchpad.DevicesChanged += () => DevicesChanged?.Invoke();
    }

    /// <summary>Is there a Precision Touchpad to read?</summary>
    public static bool HasTouchpad() => Touchpad.Present();

    /// <summary>The touchpad that sent the last frame, or a 100 × 65 mm stand-in before any has.</summary>
    public PadInfo Pad => _pad;

    /// <summary>Takes effect from the next frame, including in the middle of a gesture.</summary>
    public void Configure(Settings s, bool pro, bool paused)
        => _config = new Configured(s.Clone(), pro, paused, s.Tuning(pro));

    public void Start() => _touchpad.Start();

    /// <summary>
    /// Lets go of Alt and the drag's left button if they are held, and drops every gesture in
    /// progress, so the next touch starts afresh.
    /// </summary>
    public void Release()
    {
        lock (_gate)
        {
            if (_altHeld) Send(Key(VK_MENU, down: false));
            if (_dragging) Send(Mouse(MOUSEEVENTF_LEFTUP));
            _altHeld = _dragging = false;
            foreach (var (_, device) in _devices)
            {
                device.Recognizer.Reset();
                device.Steps = new Stepper();
                device.Running.Clear();
                device.Touching = false;
            }
        }
    }

    /// <summary>
    /// The settings page's Test button: runs the binding once, an adjustment one step up, with the
    /// notes a real gesture gives. It runs while paused too, since it is asked for by a click, not
    /// a touch.
    /// </summary>
    public void Test(string trigger, Binding binding)
    {
        lock (_gate)
        {
            if (binding.Kind != ActionKind.Adjust)
            {
                Fire(trigger, binding);
                return;
            }
            Happened?.Invoke(new GestureNote(trigger, binding, null, true));
            Step(trigger, binding, 1);
            // No Ended will come to let go of the Alt that flicking through apps holds.
            if (_altHeld) { Send(Key(VK_MENU, down: false)); _altHeld = false; }
        }
    }

    /// <summary>Stops the touchpad thread first, so no frame can take hold of anything after.</summary>
    public void Dispose()
    {
        _touchpad.Dispose();
        Release();
    }

    /// <summary>
    /// Handles one frame from one touchpad; the Touchpad's Frame event calls it on its thread.
    /// While paused the frame only goes to Live, so the settings page's pad still shows the
    /// fingers.
    /// </summary>
    internal void OnFrame(TouchFrame frame, PadInfo pad)
    {
        _pad = pad;
        string active = "";
        lock (_gate)
        {
            // Read once, so the whole frame works from one configuration, and under the lock, so a
            // pause whose Release ran while this frame waited isn't undone by it.
            var config = _config;
            if (!config.Paused)
            {
                var device = _devices.GetValue(pad, _ => new Device());
                bool touching = frame.Contacts.Count > 0;
                // The app is looked up once per touch, when the fingers land: the gesture is meant
                // for that app, and flicking through apps changes the one in front.
                if (touching && !device.Touching) device.App = AppInFront();
                device.Touching = touching;

                var recognizer = device.Recognizer;
                recognizer.Width = pad.WidthMm;
                recognizer.Height = pad.HeightMm;
                recognizer.Tuning = config.Tuning;
                var app = device.App;
                recognizer.IsBound = id => !Resolver.Resolve(config.Settings, id, app, config.Pro).IsNone;
                foreach (var e in recognizer.Process(frame))
                    Handle(device, e, config);
                active = recognizer.Active ?? "";
            }
        }
        Live?.Invoke(frame, pad, active);
    }

    private void Handle(Device device, GestureEvent e, Configured config)
    {
        switch (e)
        {
            case Fired f:
                Fire(f.Trigger, Resolver.Resolve(config.Settings, f.Trigger, device.App, config.Pro));
                break;
            case Began b:
                // Only adjustments run continuously; Tidy turns anything else on a held gesture off.
                var binding = Resolver.Resolve(config.Settings, b.Trigger, device.App, config.Pro);
                if (binding.Kind != ActionKind.Adjust) break;
                // Kept for the whole gesture, so a profile change mid-slide can't switch what it moves.
                device.Running[b.Trigger] = binding;
                device.Steps.Reset(b.Trigger);
                Happened?.Invoke(new GestureNote(b.Trigger, binding, null, true));
                break;
            case Adjusted a when device.Running.TryGetValue(a.Trigger, out var running):
                // A twist turns in degrees rather than sliding in millimetres, so it takes its own,
                // longer step.
                int steps = device.Steps.Steps(a.Trigger, a.Amount,
                    Actions.StepSize(running, twist: a.Trigger.StartsWith("twist", StringComparison.Ordinal)));
                if (running.Reverse) steps = -steps;
                if (steps != 0) Step(a.Trigger, running, steps);
                break;
            case Ended end:
                if (device.Running.Remove(end.Trigger, out var ended) && ended.Adjust == Adjust.Apps && _altHeld)
                {
                    Send(Key(VK_MENU, down: false));
                    _altHeld = false;
                }
                break;
            case DragStarted:
                _carryX = _carryY = 0;
                _dragging = true;
                Send(Mouse(MOUSEEVENTF_LEFTDOWN));
                break;
            case DragMoved m when _dragging:
                // DragSpeed 1 to 10 gives 2 to 20 pixels per millimetre of finger travel.
                double scale = config.Settings.DragSpeed * 2.0;
                _carryX += m.Dx * scale;
                _carryY += m.Dy * scale;
                int dx = (int)_carryX, dy = (int)_carryY;
                _carryX -= dx;
                _carryY -= dy;
                if (dx != 0 || dy != 0) Send(Mouse(MOUSEEVENTF_MOVE, dx, dy));
                break;
            case DragEnded when _dragging:
                _dragging = false;
                Send(Mouse(MOUSEEVENTF_LEFTUP));
                break;
        }
    }

    /// <summary>Runs a one-off binding and notes it, unless it couldn't be done.</summary>
    private void Fire(string trigger, Binding binding)
    {
        if (Run(binding)) Happened?.Invoke(new GestureNote(trigger, binding, null, false));
    }

    /// <summary>False when there was nothing to do or it couldn't be done (said through Problem).</summary>
    private bool Run(Binding binding)
    {
        switch (binding.Kind)
        {
            case ActionKind.Preset:
                if (binding.Preset == Preset.Lock) LockWorkStation();
                else if (binding.Preset == Preset.MiddleClick)
                    Send(Mouse(MOUSEEVENTF_MIDDLEDOWN), Mouse(MOUSEEVENTF_MIDDLEUP));
                else if (Actions.PresetKeys(binding.Preset) is { } keys) Press(keys);
                else return false;
                return true;
            case ActionKind.Keys:
                var hotkey = Hotkey.Parse(binding.Keys);
                if (hotkey.IsEmpty)
                {
                    Problem?.Invoke("A gesture is set to press a shortcut, but no shortcut is chosen.");
                    return false;
                }
                Press(hotkey);
                return true;
            case ActionKind.Launch:
                // The same trimming ShortTarget applies: a quoted path is the path inside the quotes.
                var app = binding.Target.Trim().Trim('"');
                if (app.Length == 0)
                {
                    Problem?.Invoke("A gesture is set to open an app, but no app is chosen.");
                    return false;
                }
                return Open(app);
            case ActionKind.Url:
                if (Actions.NormaliseUrl(binding.Target) is not { } url)
                {
                    Problem?.Invoke(binding.Target.Trim().Length == 0
                        ? "A gesture is set to open a web page, but no address is set."
                        : $"A gesture is set to open \"{binding.Target.Trim()}\", which isn't a web address.");
                    return false;
                }
                return Open(url);
            default:
                return false;
        }
    }

    /// <summary>Opens an app, file or page the way the shell would.</summary>
    private bool Open(string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Problem?.Invoke($"Couldn't open {Actions.ShortTarget(target)}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Moves an adjustment by whole steps, up when positive, and notes it.</summary>
    private void Step(string trigger, Binding binding, int steps)
    {
        int? level = null;
        int count = Math.Abs(steps);
        bool up = steps > 0;
        switch (binding.Adjust)
        {
            case Adjust.Brightness:
                // One change for all the steps: each WMI call is slow.
                level = Brightness.Change(steps * BrightnessStep);
                if (level is null && !Brightness.Supported && !_brightnessTold)
                {
                    _brightnessTold = true;
                    Problem?.Invoke("This display doesn't let apps change its brightness, so the brightness gesture can't work here.");
                }
                break;
            case Adjust.Scroll:
                // Positive is to the right for the sideways wheel.
                Send(Mouse(MOUSEEVENTF_HWHEEL, data: steps * WHEEL_DELTA));
                break;
            case Adjust.Zoom:
                // Ctrl with the wheel zooms; wheel away from the user zooms in.
                Send(Key(VK_CONTROL, down: true), Mouse(MOUSEEVENTF_WHEEL, data: steps * WHEEL_DELTA),
                     Key(VK_CONTROL, down: false));
                break;
            case Adjust.Apps:
                // Alt stays down between steps so the switcher stays open; Ended lets it go.
                var flicks = new List<INPUT>();
                if (!_altHeld) flicks.Add(Key(VK_MENU, down: true));
                _altHeld = true;
                for (int i = 0; i < count; i++)
                {
                    if (!up) flicks.Add(Key(VK_SHIFT, down: true));
                    flicks.Add(Key(VK_TAB, down: true));
                    flicks.Add(Key(VK_TAB, down: false));
                    if (!up) flicks.Add(Key(VK_SHIFT, down: false));
                }
                Send([.. flicks]);
                break;
            case Adjust.Keys:
                // A side left empty does nothing, rather than a toast at every step.
                var keys = Hotkey.Parse(up ? binding.Keys : binding.KeysBack);
                if (!keys.IsEmpty)
                    for (int i = 0; i < count; i++) Press(keys);
                break;
            default:
                if (Actions.AdjustKeys(binding.Adjust) is { } pair)
                    for (int i = 0; i < count; i++) Press(up ? pair.Up : pair.Down);
                break;
        }
        Happened?.Invoke(new GestureNote(trigger, binding, level, false));
    }

    /// <summary>Presses and releases a key with its modifiers, all in one SendInput.</summary>
    private static void Press(Hotkey keys)
    {
        var modifiers = new List<int>();
        if (keys.Ctrl) modifiers.Add(VK_CONTROL);
        if (keys.Alt) modifiers.Add(VK_MENU);
        if (keys.Shift) modifiers.Add(VK_SHIFT);
        if (keys.Win) modifiers.Add(VK_LWIN);
        var inputs = new List<INPUT>();
        foreach (var vk in modifiers) inputs.Add(Key(vk, down: true));
        inputs.Add(Key(keys.VirtualKey, down: true));
        inputs.Add(Key(keys.VirtualKey, down: false));
        for (int i = modifiers.Count - 1; i >= 0; i--) inputs.Add(Key(modifiers[i], down: false));
        Send([.. inputs]);
    }

    /// <summary>
    /// Keys that sit outside the numeric keypad's block: without the extended flag, Windows reads
    /// an arrow as the keypad's 4, 6, 8 or 2 when Num Lock is on. PageUp to Down arrow, Print
    /// Screen, Insert, Delete, the Windows and menu keys, keypad divide, Num Lock, right Ctrl and
    /// Alt, and the browser and media keys.
    /// </summary>
    private static bool Extended(int vk) =>
        vk is >= 0x21 and <= 0x28 or 0x2C or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90
            or 0xA3 or 0xA5 or >= 0xA6 and <= 0xB7;

    private static INPUT Key(int vk, bool down) => new()
    {
        type = INPUT_KEYBOARD,
        U = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = (ushort)vk,
                dwFlags = (Extended(vk) ? KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : KEYEVENTF_KEYUP),
            },
        },
    };

    /// <summary>A mouse input; data is the wheel's travel, negative for down or left.</summary>
    private static INPUT Mouse(uint flags, int dx = 0, int dy = 0, int data = 0) => new()
    {
        type = INPUT_MOUSE,
        U = new InputUnion
        {
            mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags },
        },
    };

    private static void Send(params INPUT[] inputs)
        => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    /// <summary>The process name of the foreground window's app, e.g. "chrome", or null.</summary>
    private static string? ForegroundApp()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0) return null;
        GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return null;
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        // The app may have closed since its window was in front.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return null; }
    }
}
