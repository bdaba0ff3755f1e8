/*
 * Draws a NativeMenu as a glass flyout instead of a Win32 popup, from the same Entries that Build
 * turns into a native menu, so the two show the same rows: dividers, submenus (greyed when empty or
 * disabled), check and radio marks, disabled rows, the bold default and a leading glyph column.
 * ShowAndWait opens the root flyout at the pixel point, up and to the left as needed to stay on the
 * work area, and pumps a nested dispatcher frame until every flyout is closed by a choice, Esc or a
 * click elsewhere; only then does it run the chosen action, as TrackPopupMenuEx's caller does.
 * Submenus open beside their row on hover and never take activation, so the root window keeps the
 * keyboard and its Deactivated event stands for a click outside the whole menu.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>The tray menu as a glass flyout, themed like the taskbar it opens from.</summary>
internal static class GlassMenu
{
    /// <summary>Transparent room around each card for its shadow, in WPF units.</summary>
    private const double Gap = 10;

    /// <summary>Shows the menu at (x, y) in screen pixels and returns once it has closed, after
    /// running the chosen entry's action, if any.</summary>
    public static void ShowAndWait(NativeMenu menu, int x, int y)
    {
        var flyouts = new Flyouts(SystemTheme.TaskbarDark);
        var root = flyouts.Open(menu, 0, (w, h, s, work) =>
        {
            // The card's corner sits on the point: to the right and above it, flipped left when it
            // would leave the work area and below it when there is no room above (a taskbar at
            // the top of the screen).
            int gap = (int)(Gap * s);
            int left = x - gap + w <= work.Right ? x - gap : x - w + gap;
            int top = y - h + gap >= work.Y ? y - h + gap : y - gap;
            return (left, top);
        }, x, y);

        var frame = new DispatcherFrame();
        root.Closed += (_, _) => frame.Continue = false;
        // A tray click alone doesn't always give this process the foreground, and without it the
        // flyout would never see the click outside that closes it.
        Screens.ForceForeground(new WindowInteropHelper(root).Handle);
        root.Activate();
        Keyboard.Focus(root);
        Dispatcher.PushFrame(frame);

        // Every flyout is gone by now, so an action that opens a window or another menu starts
        // from a clean slate.
        flyouts.Chosen?.Invoke();
    }

    /// <summary>The open flyouts of one menu session, the root at index 0 and each submenu at its
    /// depth.</summary>
    private sealed class Flyouts(bool dark)
    {
        private readonly List<Window> _open = [];
        private bool _ended;

        /// <summary>The action of the row that was clicked; null when the menu was dismissed.</summary>
        public Action? Chosen { get; private set; }

        /// <summary>Closes the whole menu, keeping the action to run once ShowAndWait's frame ends.</summary>
        public void End(Action? chosen)
        {
            if (_ended) return;
            _ended = true;
            Chosen = chosen;
            CloseFrom(0);
        }

        /// <summary>Closes the flyouts at this depth and deeper.</summary>
        private void CloseFrom(int depth)
        {
            for (var i = _open.Count - 1; i >= depth; i--)
            {
                var window = _open[i];
                _open.RemoveAt(i);
                window.Close();
            }
        }

        /// <summary>
        /// Shows a flyout for the menu at the given depth, replacing any flyout there and deeper.
        /// place turns the window's pixel size, the monitor's scale and its work area into the
        /// top-left corner; the monitor is the one holding (x, y).
        /// </summary>
        public Window Open(NativeMenu menu, int depth, Func<int, int, double, PixelRect, (int X, int Y)> place, int x, int y)
        {
            CloseFrom(depth);
            var window = Build(menu, depth);
            _open.Add(window);

            void Place()
            {
                var handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero || !Native.GetWindowRect(handle, out Native.RECT frame)) return;
                var monitor = Displays.At(Screens.Monitors(), x, y);
                var work = monitor.WorkArea;
                int w = frame.Right - frame.Left, h = frame.Bottom - frame.Top;
                var (left, top) = place(w, h, monitor.Scale, work);
                // Whatever the side chosen, the flyout stays within the work area.
                left = Math.Max(work.X, Math.Min(left, work.Right - w));
                top = Math.Max(work.Y, Math.Min(top, work.Bottom - h));
                Native.SetWindowPos(handle, Native.HWND_TOPMOST, left, top, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            }

            // Like the Overlay: the pixel size is only known after layout, and changes if the
            // window lands on a monitor of another scale.
            window.SizeChanged += (_, _) => Place();
            window.SourceInitialized += (_, _) =>
            {
                var handle = new WindowInteropHelper(window).Handle;
                long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
                // TOOLWINDOW keeps every flyout off Alt-Tab. A submenu also never activates, so a
                // click in it leaves the root active and doesn't read as a click outside.
                style |= Native.WS_EX_TOOLWINDOW | (depth > 0 ? (long)Native.WS_EX_NOACTIVATE : 0);
                Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, new IntPtr(style));
            };
            if (depth == 0)
            {
                window.Deactivated += (_, _) => End(null);
                window.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key != Key.Escape) return;
                    e.Handled = true;
                    // Esc backs out of the deepest submenu first, as a native menu does.
                    if (_open.Count > 1) CloseFrom(_open.Count - 1);
                    else End(null);
                };
            }
            window.Show();
            window.UpdateLayout();
            Place();
            return window;
        }

        private Window Build(NativeMenu menu, int depth)
        {
            var ink = dark ? Colors.White : Color.FromRgb(0x1B, 0x1E, 0x28);
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = depth == 0,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                // Off every screen until Place knows the laid-out pixel size.
                Left = -20000,
                Top = -20000,
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize = 14,
                Foreground = new SolidColorBrush(ink),
                UseLayoutRounding = true,
                Title = "PadPilot",
            };

            // Build drops a trailing divider; so does the flyout.
            var entries = menu.Entries.Count > 0 && menu.Entries[^1].Text is null
                ? menu.Entries.Take(menu.Entries.Count - 1).ToList()
                : menu.Entries.ToList();
            // As in WinUI flyouts, the mark and glyph columns are there only when some row uses
            // them, and then every row keeps them so the text lines up.
            bool marks = entries.Any(e => e.Checked), glyphs = entries.Any(e => e.Glyph is not null);
            var hover = new SolidColorBrush(dark ? Color.FromArgb(0x20, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x14, 0, 0, 0));

            var rows = new StackPanel { Margin = new Thickness(4), MinWidth = 200 };
            foreach (var entry in entries)
            {
                if (entry.Text is null)
                {
                    rows.Children.Add(new Border
                    {
                        Height = 1,
                        Margin = new Thickness(4, 4, 4, 4),
                        Background = new SolidColorBrush(dark ? Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x20, 0, 0, 0)),
                    });
                    continue;
                }
                rows.Children.Add(Row(entry, depth, marks, glyphs, hover));
            }

            var glass = new Grid();
            glass.Children.Add(rows);
            Glass.AddLayers(glass, dark, 8);
            window.Content = new Border
            {
                Child = glass,
                Margin = new Thickness(Gap),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(dark ? Color.FromArgb(0xF2, 0x2B, 0x2C, 0x32) : Color.FromArgb(0xF6, 0xF8, 0xF9, 0xFB)),
                BorderBrush = Glass.Edge(dark),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = dark ? .5 : .2, Color = Colors.Black },
            };
            return window;
        }

        /// <summary>One row: mark, glyph, text and, for a submenu, an arrow.</summary>
        private Border Row(NativeMenu.Entry entry, int depth, bool marks, bool glyphs, Brush hover)
        {
            var sub = entry.Sub;
            // Build greys a submenu that is disabled or empty, and a disabled command.
            bool enabled = entry.Enabled && (sub is null || sub.Count > 0);
            var icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

            var grid = new Grid();
            foreach (var width in new[] { marks ? 26 : 0, glyphs ? 28 : 0, double.NaN, 22 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(width) ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });

            TextBlock Cell(string text, int column, FontFamily? font = null, double size = 14)
            {
                var cell = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
                if (font is not null) cell.FontFamily = font;
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
                return cell;
            }

            // The radio mark is a bullet, the plain one a tick, both in the mark column.
            if (entry.Checked) Cell(entry.Radio ? "\uE915" : "\uE73E", 0, icons, 12);
            if (entry.Glyph is not null) Cell(entry.Glyph, 1, icons, 15);
            // Win32 menu text marks its access key with '&' and writes a literal one as "&&".
            var label = Cell(Regex.Replace(entry.Text!, "&(.)", "$1"), 2);
            label.Margin = new Thickness(0, 0, 24, 0);
            if (entry.Default) label.FontWeight = FontWeights.Bold;
            if (sub is not null) Cell("\uE76C", 3, icons, 11).HorizontalAlignment = HorizontalAlignment.Right;

            var row = new Border
            {
                Child = grid,
                Padding = new Thickness(10, 7, 8, 7),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Opacity = enabled ? 1 : 0.4,
            };

            row.MouseEnter += (_, _) =>
            {
                // Moving onto another row closes the submenus below this level, as a native menu
                // does, and a submenu row opens its own beside it.
                CloseFrom(depth + 1);
                if (!enabled) return;
                row.Background = hover;
                if (sub is null) return;
                // PointToScreen gives device pixels, the same space SetWindowPos takes.
                var near = row.PointToScreen(new Point(0, 0));
                var far = row.PointToScreen(new Point(row.ActualWidth, 0));
                Open(sub, depth + 1, (w, h, s, work) =>
                {
                    int gap = (int)(Gap * s);
                    int right = (int)far.X + (int)(4 * s) - gap;
                    // Beside the row on the right, or on the left where the right has no room.
                    int left = right + w <= work.Right ? right : (int)near.X - (int)(4 * s) - w + gap;
                    return (left, (int)near.Y - (int)(5 * s) - gap);
                }, (int)far.X, (int)near.Y);
            };
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                if (enabled && sub is null) End(entry.Action);
            };
            return row;
        }
    }
}
