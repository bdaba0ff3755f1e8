/*
 * Listens for precision touchpad input on a background thread that owns an invisible window
 * registered for raw digitizer input, so every report, timer and device-change message is handled
 * on that one thread. Each raw HID report passes from Read to Find, which opens and caches a
 * Device built from the touchpad's preparsed HID description, then to Report, which gathers finger
 * slots until the announced contact count is reached and hands the finished frame to Send. Send
 * raises Frame and runs a 40 ms timer while fingers are down, and Tick uses that timer to repeat
 * or end the last frame when reports stop. Device changes clear the cache and raise
 * DevicesChanged; Start must come first and Dispose ends the thread.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using PadPilot.Core;

namespace PadPilot.Shell;

internal sealed class Touchpad : IDisposable
{
    private const ushort DigitizerPage = 0x0D;
    private const ushort DesktopPage = 0x01;
    private const ushort ButtonPage = 0x09;
    private const ushort UsageTouchPad = 0x05;
    private const ushort UsageTipSwitch = 0x42;
    private const ushort UsageConfidence = 0x47;
    private const ushort UsageContactId = 0x51;
    private const ushort UsageContactCount = 0x54;
    private const ushort UsageX = 0x30;
    private const ushort UsageY = 0x31;

    private const int WM_INPUT = 0x00FF;
    private const int WM_INPUT_DEVICE_CHANGE = 0x00FE;
    private const int WM_TIMER = 0x0113;
    private const int WM_CLOSE = 0x0010;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDI_DEVICEINFO = 0x2000000B;
    private const uint RIM_TYPEHID = 2;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RIDEV_DEVNOTIFY = 0x00002000;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const int HIDP_STATUS_SUCCESS = 0x00110000;
    /// <summary>
    /// Size of RAWINPUTHEADER: two 32-bit fields followed by a handle and a WPARAM, both pointer
    /// sized, so 8 + 2 × 8 = 24 on 64-bit and 16 on 32-bit. Read uses it both as the header size
    /// argument and as the offset of the RAWHID part.
    /// </summary>
    private static readonly int HeaderSize = IntPtr.Size == 8 ? 24 : 16;
    /// <summary>
    /// Timer id for the device-change delay; the contact repeat timer uses id 1, and WindowProc
    /// tells the two apart by this value.
    /// </summary>
    private const nuint DevicesTimer = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    private delegate nint WndProc(nint hwnd, int msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public int message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x, y;
    }

    /// <summary>
    /// Holds the window procedure delegate for the object's lifetime, because native code calls it
    /// through the pointer in the registered class and a collected delegate would leave that
    /// pointer dangling.
    /// </summary>
    private readonly WndProc _proc;
    /// <summary>
    /// Per raw input handle, the opened Device, or null for a handle that could not be opened as a
    /// touchpad; null is cached too, so such devices are not examined again on every report. Used
    /// only on the message thread.
    /// </summary>
    private readonly Dictionary<nint, Device?> _devices = new();
    private Thread? _thread;
    private uint _threadId;
    private nint _hwnd;
    /// <summary>
    /// Reused raw input buffer; Read replaces it with one twice the needed size when a packet does
    /// not fit.
    /// </summary>
    private byte[] _buffer = new byte[1024];
    /// <summary>
    /// Set by Run once the window exists and raw input registration has been tried, which releases
    /// Start.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();
    private readonly List<Contact> _pending = new();
    /// <summary>
    /// _pending, _expected and _slotsSeen hold a frame assembled across several reports; Report
    /// resets them when a report announces a new contact count and after each frame is sent.
    /// </summary>
    private int _expected;
    private int _slotsSeen;
    /// <summary>
    /// Last known primary button state, kept across reports that carry no readable button data.
    /// </summary>
    private bool _pressed;

    /// <summary>
    /// Both events are raised on the touchpad thread, so handlers run there and not on the thread
    /// that called Start.
    /// </summary>
    public event Action<TouchFrame, PadInfo>? Frame;
    public event Action? DevicesChanged;

    public Touchpad()
    {
        _proc = WindowProc;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WNDCLASS wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DispatchMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nuint SetTimer(nint hwnd, nuint id, uint ms, nint func);

    [DllImport("user32.dll")]
    private static extern bool KillTimer(nint hwnd, nuint id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, byte[] data, ref uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST
    {
        public nint hDevice;
        public uint dwType;
    }

    [DllImport("user32.dll")]
    private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[]? list, ref uint count, uint size);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(nint preparsed, byte[] caps);

    [DllImport("hid.dll")]
    private static extern int HidP_GetValueCaps(int reportType, byte[] caps, ref ushort length, nint preparsed);

    [DllImport("hid.dll")]
    private static extern int HidP_GetButtonCaps(int reportType, byte[] caps, ref ushort length, nint preparsed);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort link, ushort usage,
        out uint value, nint preparsed, nint report, uint length);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort link,
        [Out] ushort[] usages, ref uint length, nint preparsed, nint report, uint reportLength);

    /// Is there a HID device that describes itself as a digitizer touchpad?
    public static bool Present()
    {
        // Uses the two-call pattern: the first GetRawInputDeviceList call with no array only fills
        // count. For each HID device it reads RID_DEVICE_INFO, with its size field written first,
        // and checks the HID part's usage page and usage at offsets 20 and 22. Needs no window or
        // thread, so it can be called before Start.
        uint count = 0;
        uint size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        if (GetRawInputDeviceList(null, ref count, size) != 0 || count == 0) return false;
        var devices = new RAWINPUTDEVICELIST[count];
        if (GetRawInputDeviceList(devices, ref count, size) == uint.MaxValue) return false;

        foreach (var dev in devices)
        {
            if (dev.dwType != RIM_TYPEHID) continue;
            var info = new byte[32];
            uint infoSize = (uint)info.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(info, (uint)info.Length);
            if (GetRawInputDeviceInfo(dev.hDevice, RIDI_DEVICEINFO, info, ref infoSize) == uint.MaxValue) continue;
            ushort page = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(20));
            ushort usage = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(22));
            if (page == DigitizerPage && usage == UsageTouchPad) return true;
        }
        return false;
    }

    /// <summary>
    /// Starts the message thread once; a second call returns at once. Waits up to three seconds for
    /// the window and registration, and returns after that even if the thread is not ready, in
    /// which case _hwnd may still be zero.
    /// </summary>
    public void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "PadPilot touchpad", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        _ready.Wait(3000);
    }

    /// <summary>
    /// Posts WM_CLOSE so the window is destroyed on its own thread, which ends the message loop and
    /// lets Run unregister raw input and free the devices there. Waits up to two seconds for the
    /// thread.
    /// </summary>
    public void Dispose()
    {
        if (_thread == null) return;
        PostMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(2000);
        _thread = null;
    }

    /// <summary>
    /// Body of the touchpad thread. The window, the raw input registration and the message loop
    /// must share this thread, because raw input and timer messages are delivered to the thread
    /// that created the target window.
    /// </summary>
    private void Run()
    {
        _threadId = GetCurrentThreadId();
        var wc = new WNDCLASS
        {
            lpfnWndProc = _proc,
            hInstance = GetModuleHandle(null),
            lpszClassName = "PadPilot.Touchpad",
        };
        RegisterClass(ref wc);

        // A zero-sized window with no style is never shown; it serves only as the target for raw
        // input and timer messages.
        _hwnd = CreateWindowEx(0, wc.lpszClassName, "PadPilot touchpad", 0, 0, 0, 0, 0,
            IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);

        // INPUTSINK delivers touchpad input even when another application has focus, and DEVNOTIFY
        // adds WM_INPUT_DEVICE_CHANGE for arrival and removal. A failed registration is only
        // logged; the loop still runs but receives no reports.
        var device = new RAWINPUTDEVICE
        {
            usUsagePage = DigitizerPage,
            usUsage = UsageTouchPad,
            dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY,
            hwndTarget = _hwnd,
        };
        if (!RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            Log.Write($"touchpad: RegisterRawInputDevices failed ({Marshal.GetLastWin32Error()})");

        _ready.Set();

        // GetMessage returns 0 after PostQuitMessage from WM_CLOSE and -1 on error; both end the
        // loop.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }

        // Removing a registration requires a zero target window, which is why hwndTarget is
        // cleared here.
        var remove = new RAWINPUTDEVICE
        {
            usUsagePage = DigitizerPage,
            usUsage = UsageTouchPad,
            dwFlags = RIDEV_REMOVE,
            hwndTarget = IntPtr.Zero,
        };
        RegisterRawInputDevices([remove], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());

        // Null entries are cached failures and hold nothing to free.
        foreach (var d in _devices.Values) d?.Dispose();
        _devices.Clear();
    }

    private nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_INPUT:
                // A failed report is logged and dropped so one bad packet cannot end the message
                // loop; WM_INPUT then still goes on to DefWindowProc.
                try { Read(lParam); }
                catch (Exception ex) { Log.Write("touchpad report", ex); }
                break;
            case WM_INPUT_DEVICE_CHANGE:
                // Hotplug fires several times at once; let them settle first.
                SetTimer(hwnd, DevicesTimer, 600, IntPtr.Zero);
                return IntPtr.Zero;
            case WM_TIMER:
                // Id 2 is the device-change delay; any other timer is the id 1 contact repeat
                // timer started by Send.
                if (wParam == (nint)DevicesTimer)
                {
                    // The delay timer fires once: emptying the cache makes Find reopen whichever
                    // devices send the next reports, and DevicesChanged lets listeners check
                    // again, for example with Present.
                    KillTimer(hwnd, DevicesTimer);
                    foreach (var d in _devices.Values) d?.Dispose();
                    _devices.Clear();
                    DevicesChanged?.Invoke();
                    return IntPtr.Zero;
                }
                Tick();
                return IntPtr.Zero;
            case WM_CLOSE:
                DestroyWindow(hwnd);
                PostQuitMessage(0);
                return IntPtr.Zero;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// _last, _lastPad and _lastReport describe the most recent frame built from real reports,
    /// which Tick repeats; _timing records whether the id 1 timer is running.
    /// </summary>
    private TouchFrame? _last;
    private PadInfo? _lastPad;
    private long _lastReport;
    private bool _timing;

    /// <summary>
    /// Fetches one WM_INPUT packet. The first GetRawInputData call with no buffer only returns the
    /// size, for example 24 + 8 + 2 × 30 = 92 bytes on 64-bit for two 30-byte reports. The buffer
    /// is pinned because its address goes to GetRawInputData and later, as report pointers, to the
    /// HID parsing calls in Report.
    /// </summary>
    private void Read(nint handle)
    {
        uint size = 0;
        GetRawInputData(handle, RID_INPUT, IntPtr.Zero, ref size, (uint)HeaderSize);
        if (size == 0) return;
        if (_buffer.Length < size) _buffer = new byte[size * 2];

        var pin = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
        try
        {
            nint ptr = pin.AddrOfPinnedObject();
            if (GetRawInputData(handle, RID_INPUT, ptr, ref size, (uint)HeaderSize) == uint.MaxValue) return;

            // RAWINPUTHEADER: dwType, dwSize, hDevice, wParam
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(_buffer);
            if (type != RIM_TYPEHID) return;
            // hDevice follows the two 32-bit header fields at offset 8 and is pointer sized.
            nint device = IntPtr.Size == 8
                ? (nint)BinaryPrimitives.ReadInt64LittleEndian(_buffer.AsSpan(8))
                : BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(8));

            var dev = Find(device);
            if (dev == null) return;

            // RAWHID: dwSizeHid, dwCount, bRawData...  dwCount reports of dwSizeHid bytes each.
            int rawSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(HeaderSize));
            // Each report starts 8 bytes after the header, rawSize bytes apart: with HeaderSize 24
            // and rawSize 30, reports sit at offsets 32 and 62.
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(HeaderSize + 4));
            for (int i = 0; i < count; i++)
                Report(dev, ptr + HeaderSize + 8 + i * rawSize, (uint)rawSize);
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// Returns the cached Device for a raw input handle or opens one on first sight. An exception
    /// while opening is logged and the handle is cached as null, so the device stays ignored until
    /// the next device change clears the cache.
    /// </summary>
    private Device? Find(nint handle)
    {
        if (_devices.TryGetValue(handle, out var d)) return d;
        Device? created = null;
        try
        {
            created = Device.Open(handle);
            if (created != null)
                Log.Write($"touchpad: {created.Info.WidthMm:F0} x {created.Info.HeightMm:F0} mm{(created.Info.SizeGuessed ? " (size guessed)" : "")}, {created.Fingers.Count} contacts per report");
        }
        catch (Exception ex) { Log.Write("touchpad description", ex); }
        _devices[handle] = created;
        return created;
    }

    /// <summary>
    /// Merges one HID report into the pending frame. A positive count starts a new frame; 0, which
    /// ContactCount also returns when reading fails, continues the current one; null means the
    /// device has no count field, so each report is a frame of its own. Example with two slots per
    /// report and five contacts: the first report says 5 and leaves 2 slots seen, the second says 0
    /// and leaves 4, the third brings 6, which reaches 5 and sends the frame.
    /// </summary>
    private void Report(Device device, nint report, uint length)
    {
        int? expected = device.ContactCount(report, length);
        if (expected is > 0)
        {
            _pending.Clear();
            _expected = expected.Value;
            _slotsSeen = 0;
        }
        else if (expected == null)
        {
            _pending.Clear();
            _expected = 0;
            _slotsSeen = 0;
        }
        // Only reports with a readable button state change _pressed.
        if (device.Pressed(report, length) is { } button) _pressed = button;
        device.Read(report, length, _pending);
        // Counts every slot in the report layout, whether or not it held a touching finger.
        _slotsSeen += device.Fingers.Count;

        // Wait until as many slots have arrived as the contact count announced.
        if (expected != null && _slotsSeen < _expected) return;

        // When _expected is 0, as after a reset or for a device without a count field, the frame
        // is sent straight away.
        var frame = new TouchFrame(Environment.TickCount64, _pending.ToArray(), _pressed);
        _expected = 0;
        _slotsSeen = 0;
        _pending.Clear();
        Send(frame, device.Info);
    }

    /// <summary>
    /// Records the frame for Tick and keeps the 40 ms repeat timer running exactly while frames
    /// have contacts; _timing stays false if SetTimer fails, so the next touching frame tries
    /// again.
    /// </summary>
    private void Send(TouchFrame frame, PadInfo pad)
    {
        _last = frame;
        _lastPad = pad;
        _lastReport = frame.TimeMs;
        bool touching = frame.Contacts.Count > 0;
        if (touching && !_timing) _timing = SetTimer(_hwnd, 1, 40, IntPtr.Zero) > 0;
        else if (!touching && _timing) { KillTimer(_hwnd, 1); _timing = false; }
        Frame?.Invoke(frame, pad);
    }

    // Some touchpads stop sending reports as soon as the finger stops. While reports are
    // quiet, repeat the last frame unmoved; after half a second of silence, let go.
    private void Tick()
    {
        if (_last == null || _lastPad == null || _last.Contacts.Count == 0) return;
        long now = Environment.TickCount64;
        long silence = now - _lastReport;
        // Sending an empty frame also stops the timer, since that frame has no contacts.
        if (silence > 500)
        {
            Send(TouchFrame.Empty(now), _lastPad);
            return;
        }
        if (silence > 35)
        {
            // Repeats go straight to Frame rather than through Send, so _lastReport stays put and
            // the silence keeps growing until the 500 ms cut. Silence of 35 ms or less sends
            // nothing.
            var frame = _last with { TimeMs = now };
            Frame?.Invoke(frame, _lastPad);
        }
    }

    /// <summary>A touchpad sized from its own description: where each finger's position is
    /// reported, where it can be, and how many fingers the report carries.</summary>
    private sealed class Device : IDisposable
    {
        /// <summary>
        /// One finger slot: its link collection in the report description and the logical ranges of
        /// its X and Y values. HasConfidence says whether the slot carries a confidence bit that
        /// Read requires to be set.
        /// </summary>
        public sealed record Finger(
            ushort Link,
            int XMin, int XMax,
            int YMin, int YMax,
            bool HasConfidence);

        private readonly nint _preparsed;
        private readonly ushort? _countLink;
        private readonly bool _hasButton;
        /// <summary>
        /// Shared scratch buffer for HidP_GetUsages, holding at most 16 active usages per call.
        /// </summary>
        private readonly ushort[] _usages = new ushort[16];

        public List<Finger> Fingers { get; } = new();
        /// <summary>
        /// Placeholder size until Open replaces it with the measured or guessed one.
        /// </summary>
        public PadInfo Info { get; private set; } = new(100, 65, 5, true);

        private Device(nint preparsed, ushort? countLink, bool hasButton)
        {
            _preparsed = preparsed;
            _countLink = countLink;
            _hasButton = hasButton;
        }

        /// <summary>
        /// Builds a Device from the handle's preparsed HID data, or returns null, freeing the data,
        /// when it cannot be read, the top-level collection is not on the digitizer page, or no
        /// link collection has both X and Y. From HIDP_CAPS it reads the usage page at offset 2 and
        /// the input button and value cap counts at offsets 46 and 48; report type 0 is input.
        /// </summary>
        public static Device? Open(nint handle)
        {
            uint size = 0;
            GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);
            if (size == 0) return null;
            nint preparsed = Marshal.AllocHGlobal((int)size);
            if (GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, preparsed, ref size) == uint.MaxValue)
            {
                Marshal.FreeHGlobal(preparsed);
                return null;
            }

            var caps = new byte[64];
            if (HidP_GetCaps(preparsed, caps) != HIDP_STATUS_SUCCESS
                || BinaryPrimitives.ReadUInt16LittleEndian(caps.AsSpan(2)) != DigitizerPage)
            {
                Marshal.FreeHGlobal(preparsed);
                return null;
            }
            ushort valueCount = BinaryPrimitives.ReadUInt16LittleEndian(caps.AsSpan(48));
            ushort buttonCount = BinaryPrimitives.ReadUInt16LittleEndian(caps.AsSpan(46));

            // HIDP_VALUE_CAPS is 72 bytes on both bitnesses.
            var values = new byte[Math.Max(1, (int)valueCount) * 72];
            // On failure the loop below is skipped, which leaves no fingers and so a null result.
            if (HidP_GetValueCaps(0, values, ref valueCount, preparsed) != HIDP_STATUS_SUCCESS) valueCount = 0;

            var xs = new Dictionary<ushort, (int Min, int Max, double mm)>();
            var ys = new Dictionary<ushort, (int Min, int Max, double mm)>();
            ushort? count = null;
            // Each 72-byte HIDP_VALUE_CAPS entry gives its link collection, whether it covers a
            // usage range, the bit size, unit exponent and unit, the logical and physical ranges,
            // and the usage or usage range at offset 56; Has checks whether a wanted usage falls
            // in that range.
            for (int i = 0; i < valueCount; i++)
            {
                var c = values.AsSpan(i * 72, 72);
                ushort page = BinaryPrimitives.ReadUInt16LittleEndian(c);
                ushort link = BinaryPrimitives.ReadUInt16LittleEndian(c[6..]);
                bool isRange = c[12] != 0;
                ushort usage = BinaryPrimitives.ReadUInt16LittleEndian(c[56..]);
                ushort usageMax = isRange ? BinaryPrimitives.ReadUInt16LittleEndian(c[58..]) : usage;
                bool Has(ushort wanted) => usage <= wanted && wanted <= usageMax;
                int bitSize = BinaryPrimitives.ReadUInt16LittleEndian(c[18..]);
                int exponent = (int)BinaryPrimitives.ReadUInt32LittleEndian(c[32..]);
                uint units = BinaryPrimitives.ReadUInt32LittleEndian(c[36..]);
                int logicalMin = BinaryPrimitives.ReadInt32LittleEndian(c[40..]);
                int logicalMax = BinaryPrimitives.ReadInt32LittleEndian(c[44..]);
                int physicalMin = BinaryPrimitives.ReadInt32LittleEndian(c[48..]);
                int physicalMax = BinaryPrimitives.ReadInt32LittleEndian(c[52..]);
                // A logical maximum that comes out no larger than the minimum is taken
                // as the full range of the field's bits.
                if (logicalMax <= logicalMin && bitSize is > 0 and < 32)
                    logicalMax = (1 << bitSize) - 1;
                // X and Y ranges are keyed by link collection so each slot gets its own axes; a
                // later entry with the same link overwrites an earlier one, and the contact count
                // link is the last one found.
                if (page == DesktopPage && Has(UsageX))
                    xs[link] = (logicalMin, logicalMax, Millimetres(physicalMin, physicalMax, units, exponent));
                else if (page == DesktopPage && Has(UsageY))
                    ys[link] = (logicalMin, logicalMax, Millimetres(physicalMin, physicalMax, units, exponent));
                else if (page == DigitizerPage && Has(UsageContactCount))
                    count = link;
            }

            bool hasButton = false;
            var confidence = new HashSet<ushort>();
            if (buttonCount > 0)
            {
                // Button caps share the 72-byte layout; only the primary button on the button page
                // and the confidence usage on the digitizer page matter here.
                var buttons = new byte[buttonCount * 72];
                if (HidP_GetButtonCaps(0, buttons, ref buttonCount, preparsed) == HIDP_STATUS_SUCCESS)
                    for (int i = 0; i < buttonCount; i++)
                    {
                        var c = buttons.AsSpan(i * 72, 72);
                        ushort page = BinaryPrimitives.ReadUInt16LittleEndian(c);
                        ushort link = BinaryPrimitives.ReadUInt16LittleEndian(c[6..]);
                        bool isRange = c[12] != 0;
                        ushort usage = BinaryPrimitives.ReadUInt16LittleEndian(c[56..]);
                        ushort usageMax = isRange ? BinaryPrimitives.ReadUInt16LittleEndian(c[58..]) : usage;
                        // Button 1 (primary) means pressed.
                        if (page == ButtonPage && usage <= 1 && usageMax >= 1) hasButton = true;
                        if (page == DigitizerPage && usage <= UsageConfidence && usageMax >= UsageConfidence)
                            confidence.Add(link);
                    }
            }

            var device = new Device(preparsed, count, hasButton);
            // A finger slot is created only for a link that has both X and Y.
            foreach (var (link, x) in xs)
            {
                if (!ys.TryGetValue(link, out var y)) continue;
                device.Fingers.Add(new Finger(link, x.Min, x.Max, y.Min, y.Max, confidence.Contains(link)));
            }
            if (device.Fingers.Count == 0) { device.Dispose(); return null; }
            // Sorting by link makes Fingers[0] the same slot every time; its axes size the whole
            // pad.
            device.Fingers.Sort((a, b) => a.Link.CompareTo(b.Link));

            var (xMin, xMax, xmm) = xs[device.Fingers[0].Link];
            var (yMin, yMax, ymm) = ys[device.Fingers[0].Link];
            double width = xmm;
            double height = ymm;
            // Physical sizes outside 30 to 400 mm wide or 20 to 300 mm high, including the 0 that
            // Millimetres returns for unknown units, are not trusted. The width becomes 100 mm and
            // the height follows the logical aspect ratio: X 0 to 4000 and Y 0 to 2500 give 100 ×
            // 0.625 = 62.5 mm, clamped to 40 to 120 mm.
            bool guessed = width is < 30 or > 400 || height is < 20 or > 300;
            if (guessed)
            {
                width = 100;
                double ratio = (double)(yMax - yMin) / Math.Max(1, xMax - xMin);
                height = Math.Clamp(width * ratio, 40, 120);
            }
            device.Info = new PadInfo(width, height, device.Fingers.Count, guessed);
            return device;
        }

        /// <summary>
        /// Returns span × 10^exponent × millimetres per unit, where the low byte of the unit code
        /// picks the length unit: the two codes recognised give 10 or 25.4 mm per unit and any
        /// other gives 0. Example: physical 0 to 1000, exponent 14, which becomes −2, unit 0x11:
        /// 1000 × 0.01 × 10 = 100 mm.
        /// </summary>
        private static double Millimetres(int min, int max, uint units, int exponent)
        {
            if (max <= min) return 0;
            // The unit exponent is a 4-bit signed nibble.
            if (exponent > 7) exponent -= 16;
            double perUnit = (units & 0xFF) switch { 0x11 => 10, 0x13 => 25.4, _ => 0 };
            return (max - min) * Math.Pow(10, exponent) * perUnit;
        }

        /// <summary>
        /// Returns null when the device has no contact count field, the value when it can be read,
        /// and 0 when reading fails, which Report treats as a continuation.
        /// </summary>
        public int? ContactCount(nint report, uint length)
        {
            if (_countLink is not ushort link) return null;
            return HidP_GetUsageValue(0, DigitizerPage, link, UsageContactCount,
                out uint value, _preparsed, report, length) == HIDP_STATUS_SUCCESS ? (int)value : 0;
        }

        /// <summary>
        /// Returns null when the device has no primary button or the button usages cannot be read,
        /// otherwise whether usage 1 is among the pressed ones; it reads link collection 0.
        /// </summary>
        public bool? Pressed(nint report, uint length)
        {
            if (!_hasButton) return null;
            uint usageCount = (uint)_usages.Length;
            if (HidP_GetUsages(0, ButtonPage, 0, _usages, ref usageCount,
                    _preparsed, report, length) != HIDP_STATUS_SUCCESS) return null;
            for (int i = 0; i < usageCount; i++) if (_usages[i] == 1) return true;
            return false;
        }

        /// <summary>
        /// Adds one Contact per slot whose tip switch is set and whose confidence bit, if the slot
        /// has one, is also set; any failed HID call skips that slot. Positions are scaled from the
        /// logical range and clamped to the pad: XMin 0, XMax 4000, width 100 mm and x 1000 give
        /// x_mm 25.
        /// </summary>
        public void Read(nint report, uint length, List<Contact> into)
        {
            foreach (var f in Fingers)
            {
                uint usageCount = (uint)_usages.Length;
                if (HidP_GetUsages(0, DigitizerPage, f.Link, _usages, ref usageCount,
                        _preparsed, report, length) != HIDP_STATUS_SUCCESS) continue;
                bool tip = false;
                // A slot with no confidence field counts as confident.
                bool confident = !f.HasConfidence;
                for (int i = 0; i < usageCount; i++)
                {
                    if (_usages[i] == UsageTipSwitch) tip = true;
                    else if (_usages[i] == UsageConfidence) confident = true;
                }
                if (!tip) continue;

                // A contact the touchpad does not mark as confident, such as a palm, is dropped.
                if (!confident) continue;
                if (HidP_GetUsageValue(0, DesktopPage, f.Link, UsageX, out uint x, _preparsed, report, length)
                    != HIDP_STATUS_SUCCESS) continue;
                if (HidP_GetUsageValue(0, DesktopPage, f.Link, UsageY, out uint y, _preparsed, report, length)
                    != HIDP_STATUS_SUCCESS) continue;
                // The Contact ID follows the same finger from report to report; the link
                // collection stands in when the device has none.
                int id = HidP_GetUsageValue(0, DigitizerPage, f.Link, UsageContactId, out uint reportedId,
                    _preparsed, report, length) == HIDP_STATUS_SUCCESS ? (int)reportedId : f.Link;

                double x_mm = Math.Clamp((double)((int)x - f.XMin) / Math.Max(1, f.XMax - f.XMin), 0, 1) * Info.WidthMm;
                double y_mm = Math.Clamp((double)((int)y - f.YMin) / Math.Max(1, f.YMax - f.YMin), 0, 1) * Info.HeightMm;
                // A pending contact with the same id from an earlier report of this frame is
                // replaced, so each id appears once.
                into.RemoveAll(c => c.Id == id);
                into.Add(new Contact(id, x_mm, y_mm));
            }
        }

        /// <summary>
        /// Frees the preparsed data taken in Open; Touchpad calls this when it clears the device
        /// cache or its thread ends.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeHGlobal(_preparsed);
        }
    }
}
