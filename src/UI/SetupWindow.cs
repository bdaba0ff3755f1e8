/*
 * Runs the setup wizard as a modal window that swaps whole pages in place: a welcome page, a
 * progress page, then a finish or error page. Ask and RunUpdate build the window in one of three
 * modes. Fresh and Update begin on the welcome page, while Quiet skips it and starts installing as
 * soon as the window loads. Install builds the progress page on the UI thread, then runs
 * Installer.Install on a background thread whose step callbacks are passed back through
 * Dispatcher.Invoke into Report, which moves the weighted bar and restyles the step rows. While
 * that runs, _busy blocks closing; the outcome lands in _choice, which Ask returns once the dialog
 * closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PadPilot.Shell;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;

namespace PadPilot.UI;

/// <summary>First-run and update wizard: install for this user (default), run once without installing, or cancel.</summary>
internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Ask returns Cancel unless something changes it: Install is set when the install starts,
    /// Portable by the Just run it button, and a failed install sets it back to Cancel.
    /// </summary>
    public enum Choice { Install, Portable, Cancel }
    /// <summary>
    /// Fresh and Update begin on the welcome page; Quiet has no welcome page and starts installing
    /// on Loaded. Update and Quiet share the update titles and the self-finishing done page.
    /// </summary>
    private enum Mode { Fresh, Update, Quiet }

    /// <summary>
    /// The first family that resolves supplies the glyphs on the fact chips, the done badge and the
    /// finished-step ticks.
    /// </summary>
    private static readonly FontFamily Glyphs = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    // Portion of the bar each step occupies while it runs, weighted to where the real time goes: the copy step gets
    // the bulk. If the copy moves slowly, the bar pauses rather than shooting ahead.
    private static readonly double[] Weights = { 0.08, 0.62, 0.08, 0.08, 0.07, 0.07 };

    private readonly Mode _mode;
    private readonly bool _dark;
    private readonly Action? _beforeInstall;
    private readonly ContentControl _page = new();
    private readonly Grid _root = new();
    private Choice _choice = Choice.Cancel;
    /// <summary>
    /// True from the start of Install until the done or error page is shown; the Closing handler
    /// cancels any close request while it is set.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set by Progress each time it builds the progress page; until then they are null, which is
    /// why Report checks them first.
    /// </summary>
    private ProgressBar _bar = null!;
    private TextBlock _status = null!;
    private FrameworkElement[] _rows = null!;
    /// <summary>
    /// The step whose rows were last restyled; -1 means none yet, so the first Report call always
    /// restyles every row.
    /// </summary>
    private int _currentStep = -1;

    private SetupWindow(Mode mode, Action? beforeInstall)
    {
        _mode = mode;
        _beforeInstall = beforeInstall;
        _dark = SystemTheme.Dark;
        DialogKit.Prepare(this, mode is Mode.Quiet or Mode.Update ? "Update PadPilot" : "PadPilot setup", 560);
        // Manual sizing with a fixed Height keeps the window one size as pages of different
        // heights are swapped in.
        SizeToContent = SizeToContent.Manual;
        Height = 470;
        Topmost = false;
        ShowInTaskbar = true;
        Background = Brushes.Transparent;

        _root.Children.Add(_page);
        Glass.AddLayers(_root, _dark, 8);
        Content = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Glass.Edge(_dark),
            Background = Glass.Body(_dark),
            Child = _root,
        };

        SourceInitialized += (_, _) => Glass.Prepare(this, _dark);
        Closing += (_, e) => e.Cancel = _busy;
        Loaded += (_, _) =>
        {
            // Starting here rather than in the constructor means the install, and _beforeInstall,
            // only run once ShowDialog has put the window up.
            if (mode == Mode.Quiet) Install();
        };

        // Quiet mode shows no page until Install puts up the progress page on Loaded.
        if (mode != Mode.Quiet) Go(Welcome());
    }

    // ---------- Pages ----------

    /// <summary>Crossfade to the next page while it slides in a few pixels, which is usually all a wizard needs to feel
    /// alive rather than repainted.</summary>
    private void Go(UIElement page)
    {
        // Each page starts invisible and 28 pixels to the right; the fade ends after 240 ms and
        // the slide after 320 ms, so the slide settles just after the fade.
        page.Opacity = 0;
        var slide = new TranslateTransform(28, 0);
        page.RenderTransform = slide;
        _page.Content = page;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
    }

    /// <summary>
    /// Every page uses the same three-row grid: a heading with icon and title, the body, and an
    /// optional button bar. The body must be a FrameworkElement because its margin is set through a
    /// cast; every caller passes a panel. Progress passes no buttons, so the install page has none.
    /// </summary>
    private Grid Layout(string title, UIElement body, params Button[] buttons)
    {
        var g = new Grid { Margin = new Thickness(32, 26, 32, 22) };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = new Image { Width = 52, Height = 52, Source = AppIcon() };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var heading = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        heading.Children.Add(icon);
        heading.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 25,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        g.Children.Add(heading);

        Grid.SetRow(body, 1);
        ((FrameworkElement)body).Margin = new Thickness(0, 18, 0, 0);
        g.Children.Add(body);

        if (buttons.Length > 0)
        {
            var bar = DialogKit.Buttons(buttons);
            bar.Margin = new Thickness(0, 14, 0, 0);
            Grid.SetRow(bar, 2);
            g.Children.Add(bar);
        }
        return g;
    }

    private static ImageSource AppIcon() =>
        // Pick the biggest frame so the icon stays sharp.
        BitmapDecoder.Create(new Uri("pack://application:,,,/app.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(f => f.PixelWidth).First();

    private UIElement Welcome()
    {
        var update = _mode == Mode.Update;
        var installed = Installer.InstalledVersion;
        // from is empty when Installer reports no installed version, so the update text then shows
        // only this copy's version.
        var from = installed is not null ? $"Installed: {installed}  ·  " : "";

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = update
                ? $"PadPilot is already running. Install this copy in its place?\n\n{from}This copy: {AppEnv.Version}\n\n" +
                  "Your gestures and settings stay as they are. PadPilot closes for a moment while it's replaced, then starts again."
                : "Custom touchpad gestures for Windows. Slide along an edge to change the volume or brightness, rest a " +
                  "finger in a corner to pause the music, and give 3- and 4-finger swipes and taps any action you like. " +
                  "Pointing, scrolling and clicking stay exactly as Windows has them.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14.5,
            LineHeight = 21,
            Opacity = 0.88,
        });

        if (!update)
        {
            // The fact rows only appear on a fresh install; the update text already says what will
            // happen.
            stack.Children.Add(Fact("\uE8B7", "Installs in your user folder", Installer.InstallFolder));
            stack.Children.Add(Fact("\uE7E8", "No administrator rights needed", "Everything stays in your own profile."));
            stack.Children.Add(Fact("\uE713", "Uninstall any time", "From Settings › Apps."));
        }

        var install = DialogKit.Accent("Install");
        install.Click += (_, _) => Install();
        // IsCancel lets Escape close the window as well; either way _choice stays Cancel.
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close();
        // The update page uses the window's Title as its heading and offers no
        // run-without-installing choice.
        if (update) return Layout(Title, stack, install, cancel);

        var fromHere = new Button { Content = "Just run it" };
        // The choice is set before Close so it is in place when ShowDialog returns to Ask.
        fromHere.Click += (_, _) => { _choice = Choice.Portable; Close(); };
        return Layout("Install PadPilot", stack, install, fromHere, cancel);
    }

    private UIElement Fact(string glyph, string title, string detail)
    {
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var chip = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush(
                Color.FromArgb(96, 76, 194, 255), Color.FromArgb(34, 167, 139, 250), 90),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = Glyphs,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(chip, Dock.Left);
        row.Children.Add(chip);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
        // A detail such as the install folder can be wider than the row, so it is cut with an
        // ellipsis and the full text kept in the tooltip.
        text.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12.5,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = detail,
        });
        row.Children.Add(text);
        return row;
    }

    private UIElement Progress()
    {
        // The bar runs from 0 to 1 so Report can animate straight to the weighted fraction without
        // scaling.
        _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 4, 0, 10) };
        _status = new TextBlock { FontSize = 13, Opacity = 0.75, Text = "Getting ready..." };

        var steps = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        // One row per entry in Installer.Steps, in the same order, so a step number from the
        // installer indexes both _rows and Installer.Steps.
        _rows = new FrameworkElement[Installer.Steps.Length];
        for (var i = 0; i < Installer.Steps.Length; i++)
        {
            var dot = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
            dot.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                StrokeThickness = 1.5,
                Stroke = new SolidColorBrush(Color.FromArgb(144, 128, 136, 168)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Tag keeps the dot grid so Report can swap its marker without searching the row; 0.55
            // opacity marks a step not reached yet.
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Opacity = 0.55, Tag = dot };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = Installer.Steps[i],
                FontSize = 13.5,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            _rows[i] = row;
            steps.Children.Add(row);
        }

        var stack = new StackPanel();
        stack.Children.Add(_bar);
        stack.Children.Add(_status);
        stack.Children.Add(steps);
        return Layout(_mode is Mode.Update or Mode.Quiet ? "Updating PadPilot" : "Installing PadPilot", stack);
    }

    private UIElement Done()
    {
        // Quiet counts as an update here, so a silent update also gets the auto-finish timer
        // below.
        var update = _mode is Mode.Update or Mode.Quiet;
        var badge = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.6, 0.6),
            Background = new LinearGradientBrush(Color.FromRgb(123, 77, 255), Color.FromRgb(22, 196, 232), 45),
            Child = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = Glyphs,
                FontSize = 36,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // A small pop as it lands, the one flourish a wizard is allowed.
        var pop = new DoubleAnimation(1, TimeSpan.FromMilliseconds(520))
            { BeginTime = TimeSpan.FromMilliseconds(120), EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
        // The transform is the ScaleTransform created just above, so both axes share one animation
        // that grows the badge from 0.6 to 1 after a 120 ms delay, with a slight overshoot.
        if (badge.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        var stack = new StackPanel();
        stack.Children.Add(badge);
        stack.Children.Add(new TextBlock
        {
            Text = update ? $"PadPilot {AppEnv.Version} is ready." : "PadPilot is installed.",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 4),
        });
        stack.Children.Add(new TextBlock
        {
            Text = update
                ? "PadPilot is starting again with everything just as you left it."
                : "You'll find it in the Start menu, and its icon sits in the system tray at the bottom right. It starts with Windows; you can change that in Settings. Ctrl+Alt+Shift+G pauses every gesture at once, and the tray icon has Pause too.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 21,
            Opacity = 0.85,
        });

        var start = new CheckBox { Content = "Start PadPilot now", IsChecked = true, Margin = new Thickness(0, 16, 0, 0) };
        // The check box is only offered on a fresh install; updates always relaunch.
        if (!update) stack.Children.Add(start);

        var finish = DialogKit.Accent("Finish");
        finish.Click += (_, _) =>
        {
            // Nothing is launched while AppEnv.SetupPreview is set; otherwise an update always
            // launches and a fresh install launches only when the box is ticked.
            if (!AppEnv.SetupPreview && (update || start.IsChecked == true)) Installer.Launch();
            Close();
        };
        if (update)
        {
            // On an update the page finishes by itself: after 1800 ms the timer stops, so it fires
            // only once, and raises Click on Finish, running the same launch-and-close handler a
            // user click would. A click before then stops the timer too, so nothing launches twice.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            timer.Tick += (_, _) => { timer.Stop(); finish.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            finish.Click += (_, _) => timer.Stop();
            timer.Start();
        }
        return Layout(update ? "Updated" : "All done", stack, finish);
    }

    private UIElement Failed(string message)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "PadPilot couldn't be installed.",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, Opacity = 0.85 });
        stack.Children.Add(new TextBlock
        {
            Text = "Nothing else was changed. You can try again, or run PadPilot without installing.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Opacity = 0.7,
            Margin = new Thickness(0, 12, 0, 0),
        });
        var close = DialogKit.Accent("Close");
        close.Click += (_, _) => Close();
        return Layout("Something went wrong", stack, close);
    }

    // ---------- Work ----------

    private void Install()
    {
        // _beforeInstall runs on the UI thread before the progress page or worker exist, so it has
        // completed before installing begins.
        _beforeInstall?.Invoke();
        _choice = Choice.Install;
        _busy = true;
        Go(Progress());

        var worker = new Thread(() =>
        {
            try
            {
                // last holds the step of the previous callback, so the pause below happens only
                // when the step number changes.
                var last = -1;
                Installer.Install(_mode == Mode.Update, (step, fraction) =>
                {
                    // Hold each step on screen for a moment, so a step that takes no time at all is still seen.
                    if (step != last)
                    {
                        // The 260 ms pause applies only on a step change after the first, so steps
                        // 0, 1 and 2 reported in turn cost two pauses; repeated reports for one
                        // step, such as copy percentages, are not delayed.
                        if (last >= 0) Thread.Sleep(260);
                        last = step;
                    }
                    // Invoke waits until Report has run on the UI thread, so reports are shown in
                    // the order they were made.
                    Dispatcher.Invoke(() => Report(step, fraction));
                });
                // The done page is only shown after Installer.Install returns, so every report has
                // been applied before it.
                Dispatcher.Invoke(() =>
                {
                    _busy = false;
                    Go(Done());
                });
            }
            catch (Exception e)
            {
                // An exception from the installer or from a progress callback ends up here; only
                // its Message reaches the error page.
                Dispatcher.Invoke(() =>
                {
                    _busy = false;
                    // Reset so that Ask reports Cancel after a failed install.
                    _choice = Choice.Cancel;
                    Go(Failed(e.Message));
                });
            }
        });
        // STA gives the worker a single-threaded COM apartment, and as a background thread it
        // never keeps the process alive on its own.
        worker.SetApartmentState(ApartmentState.STA);
        worker.IsBackground = true;
        worker.Start();
    }

    private void Report(int step, double fraction)
    {
        // Returns quietly if no progress page has been built yet.
        if (_bar is null || _rows is null || _status is null) return;

        // The target is the sum of the weights of finished steps plus this step's weight times its
        // clamped fraction: for step 1 at fraction 0.5 that is 0.08 + 0.62 × 0.5 = 0.39. step has
        // to index both Weights and Installer.Steps.
        var baseline = 0.0;
        for (var i = 0; i < step; i++) baseline += Weights[i];
        var target = baseline + Weights[step] * Math.Clamp(fraction, 0, 1);
        // Each call starts a new 180 ms animation from the bar's current animated value, so
        // frequent reports glide instead of jumping.
        _bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new DoubleAnimation(target, TimeSpan.FromMilliseconds(180)));

        // Only step 1, the copy, shows a percentage, and only once its fraction is above zero;
        // 0.507 reads as 50% because the cast truncates.
        _status.Text = step == 1 && fraction > 0
            ? $"{Installer.Steps[step]}... {(int)(fraction * 100)}%"
            : Installer.Steps[step] + "...";

        // Rows are restyled only when the step changes; repeated reports for one step only move
        // the bar and text.
        if (step == _currentStep) return;
        for (var i = 0; i < _rows.Length; i++)
        {
            var dot = (Grid)((DockPanel)_rows[i]).Tag;
            dot.Children.Clear();
            // Earlier steps get a tick, the current one a pulsing accent dot, and later ones the
            // same hollow dot Progress first drew.
            if (i < step)
            {
                dot.Children.Add(new TextBlock
                {
                    Text = "\uE73E",
                    FontFamily = Glyphs,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (TryFindResource("AccentFillColorDefaultBrush") as Brush) ?? Brushes.DodgerBlue,
                });
                _rows[i].Opacity = 0.9;
            }
            else
            {
                var ellipse = new Ellipse { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                if (i == step)
                {
                    // This lookup goes through Application.Current while the tick above searches
                    // from the window; both fall back to DodgerBlue when the brush isn't found.
                    ellipse.Fill = (Application.Current?.TryFindResource("AccentFillColorDefaultBrush") as Brush) ?? Brushes.DodgerBlue;
                    // Pulses between full and 0.35 opacity without end; the ellipse is cleared
                    // away when the step moves on.
                    ellipse.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, TimeSpan.FromMilliseconds(520))
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    _rows[i].Opacity = 1;
                }
                else
                {
                    ellipse.StrokeThickness = 1.5;
                    ellipse.Stroke = new SolidColorBrush(Color.FromArgb(144, 128, 136, 168));
                    _rows[i].Opacity = 0.55;
                }
                dot.Children.Add(ellipse);
            }
        }
        _currentStep = step;
    }

    // ---------- Entry points ----------

    /// <summary>Shows the wizard (blocking) and returns what the user chose.</summary>
    /// <param name="beforeInstall">Called on this thread once the user actually starts the install.</param>
    public static Choice Ask(bool update = false, Action? beforeInstall = null)
    {
        // ShowDialog blocks until the window closes, which can't happen while an install is
        // running.
        var window = new SetupWindow(update ? Mode.Update : Mode.Fresh, beforeInstall);
        window.ShowDialog();
        return window._choice;
    }

    /// <summary>Silent in-place update: starts installing as soon as the window is shown.</summary>
    public static void RunUpdate()
    {
        // Blocks until the done page finishes by itself or the user closes the error page.
        new SetupWindow(Mode.Quiet, null).ShowDialog();
    }
}
