/*
 * Builds the small prompt windows: DialogKit sets shared window properties and lays out
 * right-aligned button rows, and TextPrompt combines them with GlassWindow.Dress into a
 * single-line input dialog. The caller shows a TextPrompt modally and reads Value once
 * DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PadPilot.UI
{
    /// <summary>
    /// Shared setup for the little prompt windows this app raises: system theme,
    /// sized to their content, not resizable and centred on their owner.
    /// </summary>
    internal static class DialogKit
    {
        /// <summary>Configures a prompt to behave like a native Windows dialog (sizes to content, non-resizable, centred on its owner, topmost, with the app's usual type).</summary>
        public static void Prepare(Window window, string title, double width)
        {
            window.Title = title;
            window.ThemeMode = ThemeMode.System;
            window.Width = width;
            // The width is fixed by the caller, and only the height follows the content.
            window.SizeToContent = SizeToContent.Height;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Topmost = true;
            // WPF tries the comma-separated families in order and falls back to the second where
            // the first is absent.
            window.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        }

        /// <summary>An accent-styled default button.</summary>
        public static Button Accent(string text)
        {
            var b = new Button { Content = text, IsDefault = true };
            // A resource reference is resolved from whatever dictionaries are in scope, such as
            // the merged glass theme, and is looked up again if they change.
            b.SetResourceReference(Button.StyleProperty, "AccentButtonStyle");
            return b;
        }
        /// <summary>
        /// Keeps the given order and gives every button the same minimum width and left gap, so the
        /// row lines up on the right edge.
        /// </summary>
        public static StackPanel Buttons(params Button[] buttons)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };
            foreach (var b in buttons)
            {
                b.MinWidth = 96;
                b.Margin = new Thickness(8, 0, 0, 0);
                panel.Children.Add(b);
            }
            return panel;
        }
    }

    /// <summary>
    /// A one-line prompt that takes a name. Plain and centred like a Windows input box.
    /// </summary>
    sealed class TextPrompt : Window
    {
        private readonly System.Windows.Controls.TextBox _box;

        /// <param name="title">Window title.</param>
        /// <param name="label">The line above the text box explaining what's wanted.</param>
        /// <param name="value">What's in the box to start with (selected, so typing replaces it).</param>
        public TextPrompt(string title, string label, string value)
        {
            DialogKit.Prepare(this, title, 440);
            // Dress replaces the window's content with its own grid, so the panel added below sits
            // above the glow.
            var grid = GlassWindow.Dress(this);

            _box = new System.Windows.Controls.TextBox { Text = value, Margin = new Thickness(0, 10, 0, 0) };

            var ok = DialogKit.Accent("OK");
            // Setting DialogResult closes a modal window; Cancel, marked IsCancel, closes it with
            // false on Esc.
            ok.Click += (_, _) => DialogResult = true;
            var cancel = new Button { Content = "Cancel", IsCancel = true };

            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
            panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(_box);
            panel.Children.Add(DialogKit.Buttons(ok, cancel));
            grid.Children.Add(panel);

            // Focus is set on Loaded, when the box is in a live tree. Selecting all lets typing
            // replace the starting value.
            Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
        }

        /// <summary>
        /// Reads the box's current text. It means something only when the dialog returned true.
        /// </summary>
        public string Value => _box.Text;
    }
}
