/*
 * Draws a trackpad to scale, with its edge and corner zones, the current finger contacts and a
 * caption underneath. Show feeds it live frames together with the trigger that is being held.
 * Flash marks a fired trigger and starts a 40 ms repaint timer that lets the highlight decay over
 * 1200 ms. Measure and render both derive the pixel scale from the pad's millimetre size and a
 * width capped at 460. Measure also adds 34 units below the pad for the caption.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PadPilot.Core;
using PadPilot.Shell;
using Trigger = PadPilot.Core.Trigger;

namespace PadPilot.UI;

/// <summary>
/// A drawn trackpad: its real proportions, laid out in its edge and corner zones, with
/// your fingers as they land — and every gesture lighting up where it happened.
/// </summary>
internal sealed class PadView : FrameworkElement
{
    private TouchFrame? _frame;
    /// <summary>
    /// Placeholder pad of 100 × 65 mm, used until Show or SetPad supplies the real one.
    /// MeasureOverride divides by its dimensions.
    /// </summary>
    private PadInfo _pad = new(100, 65, 5, true);
    /// <summary>
    /// The trigger currently held. It wins over a fading flash on the same zone.
    /// </summary>
    private string? _active;
    private string? _flash;
    private DateTime _flashAt;
    /// <summary>
    /// Starts at MinValue, so the hint is shown until the first frame that has contacts.
    /// </summary>
    private DateTime _lastTouch = DateTime.MinValue;

    /// <summary>Width of the edge strips, in millimetres.</summary>
    public double EdgeMm { get; set; } = 6;

    /// <summary>
    /// Side of the square corner zones, in millimetres. Edge strips are shortened by this length at
    /// both ends, so corners and edges never overlap.
    /// </summary>
    public double CornerMm { get; set; } = 10;

    /// <summary>Mirrors the theme so the pad's chrome matches the rest of the surface.</summary>
    public bool Dark { get; set; }

    private readonly System.Windows.Threading.DispatcherTimer _fade = new() { Interval = TimeSpan.FromMilliseconds(40) };

    public PadView()
    {
        _fade.Tick += (_, _) =>
        {
            InvalidateVisual();
            // Repaints about 25 times a second and stops 100 ms after the 1200 ms fade has ended,
            // so the last frame is drawn fully faded.
            if ((DateTime.Now - _flashAt).TotalMilliseconds > 1300)   // the surface's ambient wind-down
                _fade.Stop();
        };
        Unloaded += (_, _) => _fade.Stop();
    }

    public void Show(TouchFrame frame, PadInfo pad, string? active = null)
    {
        // Only a change in pad size affects the measured height. Ordinary frames skip remeasuring
        // and just repaint.
        bool reshape = pad.WidthMm != _pad.WidthMm || pad.HeightMm != _pad.HeightMm;
        _frame = frame;
        _pad = pad;
        _active = active;
        if (frame.Contacts.Count > 0)
            _lastTouch = DateTime.Now;
        if (reshape)
            InvalidateMeasure();
        InvalidateVisual();
    }

    public void SetPad(PadInfo pad)
    {
        // A null pad is ignored, so the last known shape stays.
        if (pad is null)
            return;
        _pad = pad;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Light a zone for a moment: the surface's own acknowledgement, ambient.</summary>
    public void Flash(string trigger)
    {
        // A new flash replaces any earlier one and restarts its decay from full.
        _flash = trigger;
        _flashAt = DateTime.Now;
        _fade.Start();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size available)
    {
        double width = double.IsInfinity(available.Width) ? 420 : Math.Min(available.Width, 460);
        // Height keeps the pad's aspect ratio plus 34 for the caption. For example, 100 × 65 mm at
        // width 420 gives 273 + 34 = 307.
        return new Size(width, width * _pad.HeightMm / _pad.WidthMm + 34);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = Math.Min(ActualWidth, 460);
        if (width < 40)
            return;

        // Pixels per millimetre. For example, 420 px over 100 mm is 4.2, so 6 mm edges are 25.2 px
        // and 10 mm corners are 42 px.
        double scale = width / _pad.WidthMm;
        double height = _pad.HeightMm * scale;
        double left = (ActualWidth - width) / 2;
        double top = 0;

        Rect bounds = new(left, top, width, height);
        Color accent = AccentColour();
        Color ink = Dark ? Colors.White : Color.FromRgb(0x1B, 0x1E, 0x28);

        dc.DrawRoundedRectangle(
            new SolidColorBrush(Dark ? Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF)),
            new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(0x60, ink.R, ink.G, ink.B)), 1.2),
            bounds, 14, 14);

        // --- the zone bands ---
        double edge = EdgeMm * scale;
        double corner = CornerMm * scale;
        // Goes from 1 at the flash down to 0 at 1200 ms, linearly. For example, 600 ms after the
        // flash it is 0.5.
        double flashLeft = 1 - Math.Clamp((DateTime.Now - _flashAt).TotalMilliseconds / 1200, 0, 1);

        Brush Zone(string trigger)
        {
            // Alpha is 22 at rest, 132 while held, and 142 when a flash starts, falling back to 22
            // as it fades.
            double boost = _active == trigger ? .55 : _flash == trigger ? .6 * flashLeft : 0;
            return new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(22 + boost * 200, 0, 255), accent.R, accent.G, accent.B));
        }

        // Clipping to the rounded outline trims the square corner zones to the pad's curve. The
        // clip is removed at Pop.
        dc.PushClip(new RectangleGeometry(bounds, 14, 14));
        dc.DrawRectangle(Zone("edge.left"), null, new Rect(bounds.Left, bounds.Top + corner, edge, bounds.Height - 2 * corner));
        dc.DrawRectangle(Zone("edge.right"), null, new Rect(bounds.Right - edge, bounds.Top + corner, edge, bounds.Height - 2 * corner));
        dc.DrawRectangle(Zone("edge.top"), null, new Rect(bounds.Left + corner, bounds.Top, bounds.Width - 2 * corner, edge));
        dc.DrawRectangle(Zone("edge.bottom"), null, new Rect(bounds.Left + corner, bounds.Bottom - edge, bounds.Width - 2 * corner, edge));
        dc.DrawRectangle(Zone("corner.topleft"), null, new Rect(bounds.Left, bounds.Top, corner, corner));
        dc.DrawRectangle(Zone("corner.topright"), null, new Rect(bounds.Right - corner, bounds.Top, corner, corner));
        dc.DrawRectangle(Zone("corner.bottomleft"), null, new Rect(bounds.Left, bounds.Bottom - corner, corner, corner));
        dc.DrawRectangle(Zone("corner.bottomright"), null, new Rect(bounds.Right - corner, bounds.Bottom - corner, corner, corner));

        // A gesture outside the edges and corners tints the whole pad.
        if (_flash is not null && !_flash.StartsWith("edge", StringComparison.Ordinal)
            && !_flash.StartsWith("corner", StringComparison.Ordinal) && flashLeft > 0)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(80 * flashLeft), accent.R, accent.G, accent.B)), null, bounds);

        dc.Pop();

        // --- the fingers ---
        IReadOnlyList<Contact> contacts = _frame?.Contacts ?? Array.Empty<Contact>();
        // Contact coordinates are in pad millimetres and are scaled like the zones. The dot is 4.5
        // mm across but never under 7 px, and a translucent halo sits at 1.5 times that size.
        double radius = Math.Max(7.0, 4.5 * scale);
        foreach (Contact c in contacts)
        {
            Point at = new(bounds.Left + c.X * scale, bounds.Top + c.Y * scale);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(80, accent.R, accent.G, accent.B)), null, at, radius * 1.5, radius * 1.5);
            dc.DrawEllipse(new SolidColorBrush(accent), new System.Windows.Media.Pen(Brushes.White, 1.5), at, radius, radius);
        }

        // --- the label under the pad: the gesture that just happened, or a hint ---
        string note = _flash is not null && flashLeft > 0
            ? Describe(_flash)
            : contacts.Count > 0
                ? $"{contacts.Count} finger{(contacts.Count == 1 ? "" : "s")}"
                : (DateTime.Now - _lastTouch).TotalSeconds < 2 ? "" : "Touch the pad: your fingers show here, and each gesture lights up as it happens.";

        if (note.Length > 0)
        {
            FormattedText text = new(note, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Variable Text, Segoe UI"), 13, new SolidColorBrush(Color.FromArgb(0xc0, ink.R, ink.G, ink.B)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = ActualWidth, TextAlignment = TextAlignment.Center };
            // The text is centred across the full control width, 8 units below the pad.
            dc.DrawText(text, new Point(0, bounds.Bottom + 8));
        }
    }

    /// <summary>The gesture's name, led in by its count of fingers.</summary>
    private static string Describe(string trigger)
    {
        // An unknown trigger id is shown as it is.
        Trigger? found = Gestures.Find(trigger);
        if (found is null)
            return trigger;

        string lead = found.Group switch { "Three fingers" => "Three fingers: ", "Four fingers" => "Four fingers: ", "Five fingers" => "Five fingers: ", _ => "" };
        string action = found.Name.ToLowerInvariant();
        // With a finger-count lead, the name stays lowercase, for example "Three fingers: swipe
        // up". Without one, only its first letter is capitalised.
        return lead + (lead.Length > 0 ? action : char.ToUpperInvariant(action[0]) + action[1..]);
    }

    private static Color AccentColour()
    {
        int argb = SystemTheme.Accent;
        // Same byte extraction as the overlay's accent, with explicit masks: the low three bytes
        // give red, green and blue.
        return Color.FromRgb((byte)((argb >> 16) & 0xff), (byte)((argb >> 8) & 0xff), (byte)(argb & 0xff));
    }
}
