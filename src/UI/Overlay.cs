/*
 * Shows a brief toast near the taskbar on the monitor under the pointer, either a glyph with a
 * line of text or the same plus a level bar. Both public entry points lazily create one shared
 * window and pass the content to Present, which fills the row, shows the window at full opacity,
 * measures it and calls Place. Place reads the window's real pixel size and moves it without
 * resizing. A timer started by every Present fades the window out after a pause and hides it once
 * the fade reaches zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>
/// A glass panel that fades in for a moment and away again, near the taskbar.
/// A process-wide singleton because toasts must not stack. Non-activating and off the
/// Alt-Tab list, so evoking a note never steals whatever the user is typing into.
/// </summary>
internal sealed class Overlay : Window
{
    /// <summary>
    /// Created on first use and only ever assigned through ??=, so every toast reuses this one
    /// window and a new one replaces the old one's content.
    /// </summary>
    private static Overlay? _instance;

    private readonly TextBlock _glyph;
    private readonly TextBlock _text;
    private readonly Border _track;
    private readonly Border _fill;
    /// <summary>
    /// How long a toast stays fully opaque before fading. Present restarts it, so the pause always
    /// counts from the latest toast.
    /// </summary>
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromMilliseconds(1100) };

    /// <summary>
    /// Device-pixel size taken from GetWindowRect in Place, not WPF units, so it can be combined
    /// directly with the monitor's pixel work area.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;

    /// <summary>An ambient state with a glyph and a line.</summary>
    public static void ShowNote(string glyph, string text)
    {
        // Headless runs never paint: a blob of colour escaping into the daily desktop
        // would be exactly the kind of distraction PadPilot exists to remove.
        if (AppEnv.OffScreen)
            return;

        (_instance ??= new Overlay()).Present(glyph, text, level: null);
    }

    /// <summary>A level 0–100 shown as a bar beside a name.</summary>
    public static void ShowLevel(string glyph, string text, int level)
    {
        if (AppEnv.OffScreen)
            return;

        (_instance ??= new Overlay()).Present(glyph, $"{text}  {level}%", level);
    }

    /// <summary>
    /// Builds the visual tree once. Theme colours and the accent are read here, so the shared
    /// window keeps the colours that were in force when it was created.
    /// </summary>
    private Overlay()
    {
        _glyph = new TextBlock
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };

        _text = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

        _track = new Border
        {
            Width = 150,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _fill = new Border { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };

        // Click-through, off the taskbar and Alt-Tab, and never given focus.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Starts far outside any screen, so the window has somewhere to sit until Place moves it.
        Left = Top = -20000;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");   // the OS UI face
        UseLayoutRounding = true;                                           // pixel-snapped text
        Title = "PadPilot";

        bool dark = SystemTheme.Dark;
        SolidColorBrush text = new(dark ? Colors.White : Color.FromRgb(0x1B, 0x1E, 0x28));
        _glyph.Foreground = _text.Foreground = text;
        _track.Background = new SolidColorBrush(dark ? Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x30, 0, 0, 0));
        _fill.Background = new SolidColorBrush(Accent());
        _track.Child = _fill;

        StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(_glyph);
        row.Children.Add(_text);
        row.Children.Add(_track);

        // The card: Windows' own toast idiom — a soft elevated panel, generous padding and
        // rounded corners.
        Border card = new()
        {
            Child = row,
            Padding = new Thickness(20, 11, 22, 12),
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(dark ? Color.FromArgb(0xEE, 0x26, 0x28, 0x30) : Color.FromArgb(0xF2, 0xFA, 0xFA, 0xFC)),
            BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x30, 0x3A, 0x4A, 0x80)),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 3,
                Opacity = dark ? .5 : .18,
                Color = Colors.Black,
            },
        };
        Content = card;

        // After the pause, fades to zero over 260 ms. Completed hides the window only if opacity
        // is still zero, so a fade that a newer Present has already replaced does not hide the new
        // toast.
        _hide.Tick += (_, _) =>
        {
            _hide.Stop();
            DoubleAnimation fade = new(0, TimeSpan.FromMilliseconds(260));
            fade.Completed += (_, _) => { if (Opacity == 0) Hide(); };
            BeginAnimation(OpacityProperty, fade);
        };

        // Extended styles can only be changed once a native handle exists. They are ORed onto the
        // current ones, so the styles WPF set itself are kept.
        SourceInitialized += (_, _) =>
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
            // NOACTIVATE: never steal the foreground. TOOLWINDOW: not on the Alt-Tab list.
            // TRANSPARENT: clicks pass straight through to whatever is beneath.
            Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE,
                new IntPtr(style | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED));
        };

        // Placement happens once the window is laid out: the rendered pixel size is only
        // known after measure.
        SizeChanged += (_, _) => Place();
    }

    /// <summary>The user's accent colour.</summary>
    private static Color Accent()
    {
        // Takes the low three bytes as red, green and blue and drops alpha. For example,
        // 0xFF3A7BD5 gives R 0x3A, G 0x7B, B 0xD5.
        int argb = SystemTheme.Accent;
        return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }

    private void Present(string glyph, string text, int? level)
    {
        _glyph.Text = glyph;
        // An empty glyph is collapsed, so its 12-unit right margin leaves no gap before the text.
        _glyph.Visibility = glyph.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _text.Text = text;

        _track.Visibility = level.HasValue ? Visibility.Visible : Visibility.Collapsed;
        // The bar is 150 units wide and the level is clamped to 0–100. For example, 40 gives a
        // 60-unit fill, and 130 fills the whole track.
        if (level is { } percent)
            _fill.Width = _track.Width * Math.Clamp(percent, 0, 100) / 100;

        // Last toast wins, and always reappears in full rather than fading from half.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        if (!IsVisible)
            Show();

        // Measure now so Place() positions a correctly sized surface rather than a stale one.
        UpdateLayout();
        // Place measures the live native frame, so it must run after UpdateLayout. Otherwise it
        // would centre the window using the previous toast's size.
        Place();
        // Stopping before starting resets a running timer, so repeated toasts extend the display
        // rather than fading partway through.
        _hide.Stop();
        _hide.Start();
    }

    /// <summary>Centered over the taskbar of the monitor the pointer is on.</summary>
    private void Place()
    {
        IntPtr handle = new WindowInteropHelper(this).Handle;
        // Before the first Show there is no handle, and SizeChanged can fire then. In that case,
        // or if the rect can't be read, nothing is moved.
        if (handle == IntPtr.Zero || !Native.GetWindowRect(handle, out Native.RECT frame))
            return;

        // Record the rendered pixel size before moving it.
        _pixelWidth = frame.Right - frame.Left;
        _pixelHeight = frame.Bottom - frame.Top;

        MonitorInfo monitor = Screens.AtPointer();
        PixelRect work = monitor.WorkArea;

        // Centres horizontally in the work area. For example, a work area 1920 px wide starting at
        // 0 with a 400 px window gives x = 760.
        int x = work.X + (work.Width - _pixelWidth) / 2;
        // Lifts the window 56 units, scaled to the monitor, above the work-area bottom. At scale
        // 1.5 the gap is 84 px.
        int y = work.Bottom - _pixelHeight - (int)(56 * monitor.Scale);

        // SWP_NOSIZE keeps the size WPF laid out and only moves the window. SWP_NOACTIVATE matches
        // the no-focus styles.
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
}
