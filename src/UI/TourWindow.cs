/*
 * Runs a first-run tour window that steps through four pages, each with a live drawing above its
 * title and text. The constructor builds the steps, the chrome and the footer, then calls Show(0).
 * Each later Back, Next or arrow key calls Show again. Show stops every running timer before it
 * asks the step's Art factory for a fresh drawing. Art factories animate through Animate and
 * Every, which put their DispatcherTimers into _timers; that list is how each page's animation
 * ends when the page changes or the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PadPilot.Core;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>Guided tour for the first run: one step at a time,
/// with the touchpad drawing each gesture above.</summary>
internal sealed class TourWindow : Window
{
    /// <summary>
    /// Holds the one open tour so Open can bring it forward instead of making a second; Closed sets
    /// it back to null.
    /// </summary>
    private static TourWindow? _open;
    private readonly PadPilotApp _app;
    private readonly List<Step> _steps;
    private readonly ContentControl _stage = new();
    private readonly StackPanel _dots = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _back = new() { Content = "Back", MinWidth = 88 };
    private readonly Button _next = new() { MinWidth = 120 };
    /// <summary>
    /// Starts at -1 until the constructor's Show(0) sets it; after that it is always a valid index
    /// into _steps because Show clamps it.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Every timer started for the page on screen; it is emptied at each page change and on close.
    /// </summary>
    private readonly List<DispatcherTimer> _timers = new();

    /// <summary>
    /// The same pad description is passed to SetPad and to every Show call, so all drawings use one
    /// layout.
    /// </summary>
    static readonly PadInfo DemoPad = new(100, 62, 5, false);

    public static void Open(PadPilotApp app)
    {
        if (_open != null) { _open.Activate(); return; }
        _open = new TourWindow(app);
        _open.Show();
    }

    private TourWindow(PadPilotApp app)
    {
        _app = app;
        var pause = Hotkey.Parse(app.Settings.PauseHotkey);
        // When no pause hotkey is set, the last step names the menu item instead of a key
        // combination.
        var key = pause.IsEmpty ? "the tray menu's Pause" : pause.ToString();

        _steps = new()
        {
            new("Welcome to PadPilot",
                "Your touchpad can do more. Slide along an edge for volume or brightness. Rest a finger in a corner to pause. Swipe with three or four fingers for anything you like. Pointing, scrolling and clicking stay exactly as Windows has them.",
                SlideArt),
            new("Edges and corners",
                "Land a finger in the strip along an edge, then slide along it: the right edge for volume, the left for brightness, the bottom to seek in a video. Rest a finger in a top corner to play or pause, or to mute.",
                CornerArt),
            new("Swipes, taps and more",
                "Give three- and four-finger swipes and taps any action: Task View, desktops, tabs, copy and paste, media keys and more. Pro adds twists and five-finger pinches, your own shortcuts, apps and web pages, and per-app profiles.",
                SwipeArt),
            new("One key to pause",
                $"Press {key} to turn every gesture off at once, and again to turn them back on. The tray icon has Pause too, and Settings is one click on it away.",
                KeysArt),
        };

        DialogKit.Prepare(this, "Welcome to PadPilot", width: 700);
        // Manual sizing lets the fixed Height below take effect instead of the window sizing
        // itself to the page.
        SizeToContent = SizeToContent.Manual;
        Height = 600;
        Topmost = false;
        ShowInTaskbar = true;
        Icon = SettingsWindow.AppIcon();

        var host = GlassWindow.Dress(this);
        var body = new Grid { Margin = new Thickness(30, 24, 30, 22) };
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(_stage);

        var foot = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetRow(foot, 1);
        _next.Style = (Style)FindResource("AccentButtonStyle");
        // On the last step this button reads "Get started" and closes the tour; on every other
        // step it advances by one.
        _next.Click += (_, _) => { if (_index == _steps.Count - 1) Close(); else Show(_index + 1); };
        _back.Click += (_, _) => Show(_index - 1);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(_back);
        _next.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(_next);
        // The buttons are docked right and added before the dots, so the dots take the remaining
        // space on the left.
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_dots);
        body.Children.Add(foot);

        host.Children.Add(body);

        KeyDown += (_, e) =>
        {
            // Arrow keys are bounded here as well as by the clamp in Show, so they do nothing at
            // either end; Enter closes the tour from any step.
            if (e.Key == System.Windows.Input.Key.Right && _index < _steps.Count - 1) Show(_index + 1);
            else if (e.Key == System.Windows.Input.Key.Left && _index > 0) Show(_index - 1);
            else if (e.Key == System.Windows.Input.Key.Enter) Close();
        };
        // Stopping the timers on close ends the animation callbacks that keep drawing on the pad.
        Closed += (_, _) => { StopTimers(); _open = null; };

        Show(0);
    }

    private void Show(int index)
    {
        // Timers from the previous page must stop first; otherwise its animation keeps ticking
        // against a pad that is no longer shown.
        StopTimers();
        _index = Math.Clamp(index, 0, _steps.Count - 1);
        var step = _steps[_index];

        var page = new StackPanel();
        // Art is a factory, so each visit builds a new drawing and starts its own timers instead
        // of reusing an old one.
        var art = step.Art();
        art.Margin = new Thickness(0, 0, 0, 18);
        page.Children.Add(art);
        page.Children.Add(new TextBlock
        {
            Text = step.Title,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        page.Children.Add(new TextBlock
        {
            Text = step.Text,
            FontSize = 14.5,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.88,
        });

        // The page starts transparent and 24 pixels to the right, then fades in over 240 ms and
        // slides into place over 320 ms.
        page.Opacity = 0;
        var slide = new TranslateTransform(24, 0);
        page.RenderTransform = slide;
        _stage.Content = page;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });

        // Hidden rather than Collapsed keeps Back's space, so Next does not shift on the first
        // step.
        _back.Visibility = _index == 0 ? Visibility.Hidden : Visibility.Visible;
        _next.Content = _index == _steps.Count - 1 ? "Get started" : "Next";

        // The dots are rebuilt on every page: a wider accent pill for the current step and faint
        // grey circles for the others.
        _dots.Children.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            if (i == _index)
            {
                _dots.Children.Add(new Border
                {
                    Width = 22, Height = 8, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = (Brush)FindResource("AccentFillColorDefaultBrush"),
                });
            }
            else
            {
                _dots.Children.Add(new Ellipse
                {
                    Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0),
                    Fill = Brushes.Gray, Opacity = 0.4,
                });
            }
        }
    }

    // --- Art: a pad above the step's text ---

    private PadView MakePad()
    {
        var pad = new PadView
        {
            Width = 400,
            Height = 290,
            EdgeMm = 7,
            CornerMm = 12,
            Dark = Shell.SystemTheme.Dark,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        pad.SetPad(DemoPad);
        return pad;
    }

    /// <summary>
    /// Each callback receives the time since the start, wrapped to the loop. With loopMs 2600, an
    /// elapsed 5300 ms gives a frame time of 100.
    /// </summary>
    private void Animate(int loopMs, Action<double> frame)
    {
        var clock = Stopwatch.StartNew();
        Every(30, () => frame(clock.Elapsed.TotalMilliseconds % loopMs));
    }

    /// <summary>
    /// Contact ids count from 1 in argument order, and every frame is stamped with the current tick
    /// count.
    /// </summary>
    private static TouchFrame Touch(params (double x, double y)[] fingers) =>
        new(Environment.TickCount64, fingers.Select((f, i) => new Contact(i + 1, f.x, f.y)).ToList(), false);

    private FrameworkElement SlideArt()
    {
        var pad = MakePad();
        // A finger sweeps up along the right edge, then leaves.
        Animate(2600, t =>
        {
            // The first 300 ms and the last 400 ms of the 2600 ms loop show an empty pad, which
            // gives the pause between sweeps.
            if (t < 300 || t > 2200)
            {
                pad.Show(TouchFrame.Empty(0), DemoPad);
                return;
            }
            double p = (t - 300) / 1900;
            double x = 96.5;
            // p runs from 0 to 1 between 300 and 2200 ms. y is 50 at both ends and 12 at p = 0.5
            // (t = 1250), so the contact travels to y 12 and back.
            double y = 50 - 38 * Math.Sin(p * Math.PI);
            pad.Show(Touch((x, y)), DemoPad, "edge.right");
        });
        return pad;
    }

    private FrameworkElement CornerArt()
    {
        var pad = MakePad();
        // A finger rests in the top-left corner until the corner flashes.
        bool flashed = false;
        Animate(2400, t =>
        {
            // The 0–400 ms gap is longer than the 30 ms tick, so at least one frame lands here
            // each loop and re-arms the flash.
            if (t < 400) flashed = false;
            if (t >= 400 && t < 1300)
            {
                pad.Show(Touch((5, 5)), DemoPad);
                // The contact appears at 400 ms, the flash fires on the first tick after 900 ms,
                // and the contact lifts at 1300 ms.
                if (t > 900 && !flashed) { flashed = true; pad.Flash("corner.topleft"); }
            }
            else pad.Show(TouchFrame.Empty(0), DemoPad);
        });
        return pad;
    }

    private FrameworkElement SwipeArt()
    {
        var pad = MakePad();
        // Three fingers sweep to the right.
        bool flashed = false;
        Animate(2400, t =>
        {
            if (t < 400) flashed = false;
            if (t >= 400 && t < 1200)
            {
                // Over 400–1200 ms, p goes from 0 to 1 and the middle finger's x goes from 30 to
                // 64. The outer fingers sit 12 to each side and slightly lower.
                double p = (t - 400) / 800;
                double cx = 30 + 34 * p;
                pad.Show(Touch((cx - 12, 34), (cx, 30), (cx + 12, 34)), DemoPad);
                // p passes 0.55 at about t = 840, with the middle finger near x 48.7, so the
                // swipe's flash comes partway through the slide.
                if (p > 0.55 && !flashed) { flashed = true; pad.Flash(Gestures.Swipe(3, "right")); }
            }
            else pad.Show(TouchFrame.Empty(0), DemoPad);
        });
        return pad;
    }

    private FrameworkElement KeysArt()
    {
        var row = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 80, 0, 80),
        };
        var pause = Hotkey.Parse(_app.Settings.PauseHotkey);
        // A hotkey text is split at '+' into key caps. For example, "Ctrl+Alt+P" gives three caps
        // with a "+" between each pair. With no hotkey set, a single "Pause" cap is shown.
        var parts = pause.IsEmpty ? new[] { "Pause" } : pause.ToString().Split('+');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
                row.Children.Add(new TextBlock
                {
                    Text = "+",
                    FontSize = 22,
                    Margin = new Thickness(10, 14, 10, 0),
                    Opacity = 0.6,
                });
            var key = new Border
            {
                MinWidth = 64,
                Height = 60,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 0, 16, 0),
                Child = new TextBlock
                {
                    Text = parts[i],
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                },
            };
            // Resource references keep the caps' brushes tied to the resource keys, so they follow
            // a change of those resources.
            key.SetResourceReference(Border.BackgroundProperty, "GlassCardHover");
            key.SetResourceReference(Border.BorderBrushProperty, "GlassRim");
            row.Children.Add(key);
        }
        return row;
    }

    private void Every(int milliseconds, Action action)
    {
        // DispatcherTimer ticks on the window's dispatcher thread, so frame callbacks can update
        // the pad directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => action();
        timer.Start();
        // Registering the timer is what lets StopTimers end it; a timer left out of this list
        // would keep running.
        _timers.Add(timer);
    }

    private void StopTimers()
    {
        foreach (var timer in _timers) timer.Stop();
        _timers.Clear();
    }

    private sealed record Step(string Title, string Text, Func<FrameworkElement> Art);
}
