/*
 * Shows PadPilot's own toasts: a glass card by the notification area, bottom-right of the work area
 * of the monitor under the pointer, with a glyph, a line or two of text and, when the caller gives
 * one, a button. Pop closes the toast on screen before it shows the next, so there is only ever
 * one. A timer closes each toast after a few seconds (longer when it has a button) and pauses
 * while the pointer rests on it. Like the Overlay, it never takes focus and stays off the Alt-Tab
 * list, and nothing is shown in off-screen runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>A short message from PadPilot, by the clock, with at most one thing to do about it.</summary>
internal sealed class ToastWindow : Window
{
    /// <summary>The toast on screen, if any; a new Pop closes it first.</summary>
    private static ToastWindow? _current;

    /// <summary>
    /// Runs from Show: long enough to read a sentence, and longer when there is a button to reach
    /// for.
    /// </summary>
    private readonly DispatcherTimer _life;

    /// <summary>Shows a toast in place of the one on screen; the action runs from the button, which
    /// is shown only when both a label and an action are given.</summary>
    public static void Pop(PadPilotApp app, string text, string? actionLabel, Action? action, string glyph)
    {
        // Automated runs paint nothing on the desktop, as with the Overlay.
        if (AppEnv.OffScreen) return;
        _current?.Close();
        _current = new ToastWindow(text, actionLabel, action, glyph);
        _current.Show();
    }

    private ToastWindow(string text, string? actionLabel, Action? action, string glyph)
    {
        var dark = SystemTheme.Dark;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Off every screen until Place knows the laid-out pixel size.
        Left = Top = -20000;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        UseLayoutRounding = true;
        Title = "PadPilot";
        Foreground = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1B, 0x1E, 0x28));

        var row = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 20,
            Margin = new Thickness(0, 1, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        if (actionLabel is not null && action is not null)
        {
            // Not focusable: a click focusing it would make WPF call SetFocus, which activates the
            // toast despite NOACTIVATE.
            var button = new Button { Content = actionLabel, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 96, Focusable = false };
            // The accent style lives in the Fluent dictionary merged into the card below.
            button.SetResourceReference(StyleProperty, "AccentButtonStyle");
            // Closed first, so an action that pops a toast of its own isn't closed with this one.
            button.Click += (_, _) => { Close(); action(); };
            DockPanel.SetDock(button, Dock.Bottom);
            row.Children.Add(button);
        }
        row.Children.Add(new TextBlock { Text = text, FontSize = 14, LineHeight = 20, TextWrapping = TextWrapping.Wrap });

        // A solid tint under Glass's sheen and rim: a layered window gets no acrylic from DWM, so
        // the card carries its own depth.
        var glass = new Grid();
        glass.Children.Add(row);
        Glass.AddLayers(glass, dark, 12);
        var card = new Border
        {
            Child = glass,
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(dark ? Color.FromArgb(0xF2, 0x24, 0x26, 0x2E) : Color.FromArgb(0xF4, 0xF6, 0xF7, 0xFB)),
            BorderBrush = Glass.Edge(dark),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = dark ? .5 : .18, Color = Colors.Black },
        };
        // The Fluent controls for the button only, rather than ThemeMode on a borderless layered
        // window; the Light or Dark dictionary, by the system's setting, since only those carry
        // the colour brushes beside the styles.
        card.Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri($"pack://application:,,,/PresentationFramework.Fluent;component/Themes/Fluent.{(dark ? "Dark" : "Light")}.xaml") });
        Content = card;

        _life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(action is null ? 5 : 9) };
        _life.Tick += (_, _) =>
        {
            _life.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
            // Pop may have closed this toast for a newer one while it faded.
            fade.Completed += (_, _) => { if (_current == this) Close(); };
            BeginAnimation(OpacityProperty, fade);
        };
        // Resting the pointer on the toast holds it (and undoes a fade already under way), so it
        // doesn't leave while someone reads it or reaches for its button.
        MouseEnter += (_, _) => { _life.Stop(); BeginAnimation(OpacityProperty, null); Opacity = 1; };
        MouseLeave += (_, _) => _life.Start();

        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
            // NOACTIVATE: a click on the button doesn't take the foreground from whatever the
            // person is typing into. TOOLWINDOW: not on the Alt-Tab list. Not TRANSPARENT: the
            // button has to be clickable.
            Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE,
                new IntPtr(style | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        };
        // The pixel size is only known once laid out, and changes if the toast lands on a monitor
        // of another scale.
        SizeChanged += (_, _) => Place();
        Loaded += (_, _) => { Place(); _life.Start(); };
        Closed += (_, _) =>
        {
            _life.Stop();
            if (_current == this) _current = null;
        };
    }

    /// <summary>Bottom-right of the work area of the monitor the pointer is on, where Windows keeps
    /// its notifications.</summary>
    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero || !Native.GetWindowRect(handle, out Native.RECT frame)) return;
        var monitor = Screens.AtPointer();
        var work = monitor.WorkArea;
        // The card's own 12-unit margin already holds it off the edges; the shadow needs it.
        int x = work.Right - (frame.Right - frame.Left);
        int y = work.Bottom - (frame.Bottom - frame.Top);
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
}
