/*
 * Shows a modal themed message window with a row of caller-supplied buttons and reports the
 * clicked button by its index. InfoAsync and ConfirmAsync are thin wrappers over ShowAsync.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ClipMyKid.Desktop;

/// <summary>Simple themed dialog with buttons. Always shows at least OK.</summary>
public static class MessageDialog
{
    public static async Task<int> ShowAsync(Window owner, string title, string message, params string[] buttons)
    {
        if (buttons.Length == 0)
        {
            buttons = ["OK"];
        }

        // Stays -1 if the window is closed without clicking a button, so callers can tell a
        // dismissal apart from any choice.
        var result = -1;

        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#111827")),
            ShowInTaskbar = false
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };

        for (int i = 0; i < buttons.Length; i++)
        {
            // Copied on each pass so that each click handler captures its own index instead of the
            // shared loop variable.
            var index = i;
            var b = new Button { Content = buttons[i], MinWidth = 88 };
            // The first button gets the primary style, which makes ConfirmAsync's yes button the
            // highlighted one.
            b.Classes.Add(i == 0 ? "primary" : "secondary");
            b.Click += (_, _) =>
            {
                result = index;
                dialog.Close();
            };
            buttonRow.Children.Add(b);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(22, 20),
            Children =
            {
                new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")) },
                buttonRow
            }
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    public static Task InfoAsync(Window owner, string title, string message) =>
        ShowAsync(owner, title, message, "OK");

    /// <summary>
    /// True only for index 0; choosing no, or dismissing the window (result -1), both give false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message,
        string yes = "Yes", string no = "No") =>
        await ShowAsync(owner, title, message, yes, no) == 0;
}
