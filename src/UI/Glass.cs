/*
 * Styles windows with glass in two ways. Glass works on a window handle that already exists: it
 * extends the DWM frame, sets rounded corners and applies an acrylic accent policy, and it
 * supplies matching tint brushes and decorative layers. GlassWindow waits for SourceInitialized to
 * set the dark-mode and system-backdrop attributes, overrides light-mode brush resources, and with
 * Dress gives a code-built window the theme, the chrome and a glow grid. Both skip the translucent
 * parts under high contrast.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>Acrylic glass backdrop for the app's windows, with the brushes and layers drawn over it.</summary>
static class Glass
{
    /// <summary>
    /// Read on every call, so a high-contrast change applies to windows styled afterwards.
    /// </summary>
    public static bool Enabled => !SystemTheme.HighContrast;

    /// <summary>
    /// Extends the DWM frame over the whole client area, turns off DWM transitions, asks for rounded corners and,
    /// unless high contrast is on, an acrylic blur tinted for the light or dark theme.
    /// </summary>
    public static void Prepare(Window window, bool dark)
    {
        const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
        // The handle is zero until the window's source exists, so Prepare must be called after
        // that point.
        var handle = new WindowInteropHelper(window).Handle;
        // Transparent composition background so the extended frame shows through.
        if (HwndSource.FromHwnd(handle) is {} source)
            source.CompositionTarget.BackgroundColor = Colors.Transparent;
        // Margins of -1 on every side extend the frame over the whole client area.
        var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        Native.DwmExtendFrameIntoClientArea(handle, ref margins);
        int disableTransitions = 1;
        int rounded = (int)Native.DWM_WINDOW_CORNER_PREFERENCE.Round;
        // The size 4 is the byte size of the int being passed.
        Native.DwmSetWindowAttribute(handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref disableTransitions, 4);
        Native.DwmSetWindowAttribute(handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref rounded, 4);

        // Under high contrast the frame and corners are kept, but no blur is applied.
        if (!Enabled) return;

        // ACRYLICBLURBEHIND has the compositor down-sample the desktop, blur it and tint it as the window's own backing.
        int gradient = dark ? 0x482A1E1C : unchecked((int)0xA8FFF6F2);
        var policy = new Native.AccentPolicy
        {
            AccentState = 4,
            AccentFlags = 0,
            GradientColor = gradient
        };
        int length = Marshal.SizeOf(policy);
        // The policy is copied into unmanaged memory so its pointer can go in the attribute data;
        // the finally frees it even if the call throws.
        IntPtr pointer = Marshal.AllocHGlobal(length);
        try
        {
            Marshal.StructureToPtr(policy, pointer, false);
            var data = new Native.WindowCompositionAttributeData
            {
                Attribute = Native.WindowCompositionAttribute.WCA_ACCENT_POLICY,
                Data = pointer,
                SizeOfData = length,
            };
            Native.SetWindowCompositionAttribute(handle, ref data);
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    /// <summary>The composed tint brushes, for elements drawn on top of the dress (the title bar) to match against.</summary>
    public static Brush Body(bool dark) => Enabled
        ? new LinearGradientBrush(
            dark ? Color.FromArgb(0x26, 255, 255, 255) : Color.FromArgb(0x88, 255, 255, 255),
            dark ? Color.FromArgb(0x0A, 255, 255, 255) : Color.FromArgb(0x3C, 255, 255, 255),
            new Point(0, 0), new Point(0, 1))
        : SystemColors.WindowBrush as Brush ?? Brushes.Transparent;

    /// <summary>
    /// Returned whether or not glass is enabled.
    /// </summary>
    public static Brush Edge(bool dark) => new SolidColorBrush(dark
        ? Color.FromArgb(0x55, 0, 0, 0)
        : Color.FromArgb(0x38, 0x3A, 0x4A, 0x80));

    /// <summary>
    /// The dress's own depth: soft accent-coloured lifts and a brighter top edge inserted beneath the content,
    /// plus a bright rim on top, all invisible to hit testing and rounded to the given corner radius.
    /// Skipped entirely under high contrast.
    /// </summary>
    public static void AddLayers(Grid root, bool dark, double corner)
    {
        // Fades to the same colour at zero alpha, so the edge thins out without shifting hue
        // toward black.
        Brush Radial(double cx, double cy, double rx, double ry, Color color)
        {
            var brush = new RadialGradientBrush
            {
                Center = new Point(cx, cy),
                GradientOrigin = new Point(cx, cy),
                RadiusX = rx,
                RadiusY = ry,
            };
            brush.GradientStops.Add(new GradientStop(color, 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            return brush;
        }

        // The radius shrinks with the inset and one more pixel: corner 8 with inset 0 gives 7, and
        // the result is never below 0.
        Border Tint(Brush? background = null, Brush? border = null, double thickness = 0, double inset = 0) => new()
        {
            IsHitTestVisible = false,
            Margin = new Thickness(inset),
            CornerRadius = new CornerRadius(Math.Max(0, corner - 1 - inset)),
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(thickness),
        };

        // Nothing is added under high contrast, not even the rim.
        if (!Enabled) return;
        byte alpha = dark ? (byte)70 : (byte)180;
        // Each layer is inserted at index 0 beneath the existing content, so this blue lift ends
        // up on top of the purple one and the white highlight ends up lowest.
        root.Children.Insert(0, Tint(Radial(0.95, 1, 0.9, 0.7, Color.FromArgb(dark ? (byte)0x38 : (byte)0x30, 0x4C, 0xC2, 0xFF))));
        root.Children.Insert(0, Tint(Radial(0, 0.85, 0.8, 0.6, Color.FromArgb(dark ? (byte)0x30 : (byte)0x26, 0xB0, 0x6A, 0xFF))));
        root.Children.Insert(0, Tint(Radial(0.18, 0, 0.85, 0.3, Color.FromArgb(alpha, 255, 255, 255))));
        // A single bright edge, brightest at the top-left and bright again at the bottom-right.
        var rim = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(240, 255, 255, 255), 0));
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(48, 255, 255, 255), 0.30));
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(16, 255, 255, 255), 0.65));
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(168, 255, 255, 255), 1));
        // Added last, so the rim lies above all content.
        root.Children.Add(Tint(null, rim, 1.5, 0));
    }
}

/// <summary>Styled chrome for the app's own small windows.</summary>
static class GlassWindow
{
    /// <summary>
    /// Gives a window the glass chrome: transparent background, light-mode resource overrides and, once its handle
    /// exists, the extended DWM frame with an acrylic backdrop. Under high contrast it only hides the glow.
    /// </summary>
    public static void Apply(Window window, UIElement glow)
    {
        // Returns before subscribing to SourceInitialized, so high contrast gets no backdrop at
        // all.
        if (SystemTheme.HighContrast) { glow.Visibility = Visibility.Collapsed; return; }
        window.Background = Brushes.Transparent;

        // Light mode's input/panel surfaces are too faint to bother with on the default dark
        // gradients, so override them to read against the acrylic's light tint instead.
        if (!SystemTheme.Dark)
        {
            // Entries in the window's own dictionary are found before its merged dictionaries, so
            // these override the glass theme's keys.
            window.Resources["GlassCard"] = Gradient(0xB8, 0x80, slant: 0.35);
            window.Resources["GlassCardHover"] = Gradient(0xE0, 0xB0, slant: 0.35);
            window.Resources["GlassPanel"] = Gradient(0x99, 0x55, slant: 0.4);
            window.Resources["GlassRim"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.00),
                    new GradientStop(Color.FromArgb(0x38, 0x60, 0x70, 0x98), 0.40),
                    new GradientStop(Color.FromArgb(0x26, 0x60, 0x70, 0x98), 0.65),
                    new GradientStop(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF), 1.00),
                }
            };
        }

        // SourceInitialized fires once, when the handle is created, so Apply must be called before
        // the window is shown.
        window.SourceInitialized += (_, _) =>
        {
            const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
            var handle = new WindowInteropHelper(window).Handle;
            if (HwndSource.FromHwnd(handle) is {} source)
                source.CompositionTarget.BackgroundColor = Colors.Transparent;
            var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            Native.DwmExtendFrameIntoClientArea(handle, ref margins);

            // The dark-mode attribute follows the theme at the moment the handle is created.
            int darkMode = SystemTheme.Dark ? 1 : 0;
            int backdrop = 3; // transient window (acrylic)
            Native.DwmSetWindowAttribute(handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, 4);
            Native.DwmSetWindowAttribute(handle, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, 4);
        };
    }

    /// <summary>A glow layer for the caller to insert at the bottom of its own window content: soft coloured lifts near the corners</summary>
    public static Grid Glow()
    {
        Rectangle Spot(double x, double y, double rx, double ry, uint argb)
        {
            // The packed value is read as 0xAARRGGBB: the top byte becomes alpha and the lower
            // three become red, green and blue.
            var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            return new Rectangle
            {
                Fill = new RadialGradientBrush
                {
                    Center = new Point(x, y),
                    GradientOrigin = new Point(x, y),
                    RadiusX = rx,
                    RadiusY = ry,
                    GradientStops =
                    {
                        new GradientStop(color, 0),
                        new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1),
                    }
                }
            };
        }

        // Hit testing is off so the glow never takes clicks, and each rectangle fills the whole
        // grid.
        var glow = new Grid { IsHitTestVisible = false };
        glow.Children.Add(Spot(0.95, 0.05, 0.7, 0.7, 0x484CC2FF));
        glow.Children.Add(Spot(0.05, 0.95, 0.75, 0.7, 0x44B06AFF));
        glow.Children.Add(Spot(0.90, 0.95, 0.45, 0.4, 0x30FF6AC8));
        return glow;
    }

    /// <summary>The app's glass theme dictionary, for windows that merge it into their own resources.</summary>
    public static ResourceDictionary Theme() => new() { Source = new Uri("/PadPilot;component/UI/GlassTheme.xaml", UriKind.Relative) };

    /// <summary>Makes a plain (non-XAML) window match the app's style: merges the glass theme, applies the glass chrome
    /// and puts a glow layer behind its content. Returns the root grid for the caller's own controls.</summary>
    public static Grid Dress(Window window)
    {
        window.Resources.MergedDictionaries.Add(Theme());

        // The glow is made first because Apply needs it, and under high contrast it only hides it.
        var glow = Glow();
        Apply(window, glow);

        var root = new Grid();
        // The glow is the grid's first child, so controls the caller adds later draw over it.
        root.Children.Add(glow);
        window.Content = root;
        return root;
    }

    /// <summary>A white linear gradient from one alpha to another, slanted by <paramref name="slant"/>.</summary>
    static LinearGradientBrush Gradient(byte from, byte to, double slant) => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(slant, 1),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(from, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(to, 255, 255, 255), 1),
        }
    };
}
