/*
 * Builds and shows a modal license window entirely in code. The controls are created first, and
 * the local functions Refresh and DoActivate link them to LicenseService. Event handlers route
 * user actions through those functions, and then the layout is assembled and shown over the owner
 * window. Refresh reads LicenseService.IsLicensed and switches between the activation controls and
 * the deactivate button. It runs once before the window is shown and again after every activate or
 * deactivate attempt.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

/// <summary>Dialog to view/activate/deactivate the ClipMyKid license.</summary>
public static class LicenseDialog
{
    public static async Task ShowAsync(Window owner)
    {
        TextBlock status;
        TextBox keyBox;
        Button activate, buy, deactivate;
        TextBlock message;

        var dialog = new Window
        {
            Title = "ClipMyKid License",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#111827")),
            ShowInTaskbar = false
        };

        status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")) };
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0) };
        keyBox = new TextBox { PlaceholderText = "License key from your purchase email", Margin = new Thickness(0, 12, 0, 0) };
        keyBox.Classes.Add("dark");

        activate = new Button { Content = "Activate", MinWidth = 110 };
        activate.Classes.Add("primary");
        buy = new Button { Content = "Buy a License", MinWidth = 120 };
        buy.Classes.Add("secondary");
        deactivate = new Button { Content = "Deactivate This Computer" };
        deactivate.Classes.Add("secondary");
        var close = new Button { Content = "Close", MinWidth = 80 };
        close.Classes.Add("secondary");

        // The two sets of controls never show together: while unlicensed, the key box, Activate
        // and Buy are visible; once licensed, only Deactivate is. Close is never hidden.
        void Refresh()
        {
            var licensed = LicenseService.IsLicensed;
            status.Text = licensed
                ? $"✓ {LicenseService.StatusText}.\nYour exported videos have no watermark."
                : "You're using the free version. Everything works, but exported videos include a small \"Made with ClipMyKid\" mark.\n\nPlans: $5/month, $29/year or $59 lifetime. One license works on 3 computers (Windows or Mac).";
            keyBox.IsVisible = !licensed;
            activate.IsVisible = !licensed;
            buy.IsVisible = !licensed;
            deactivate.IsVisible = licensed;
        }

        // Runs both activation and deactivation. It disables the clicked button while the service
        // call runs and shows a grey working message. It then shows the returned text in green on
        // success or red on failure, re-enables the button and refreshes the view.
        async Task DoActivate(Button b, Func<Task<(bool Success, string Message)>> work)
        {
            b.IsEnabled = false;
            message.Text = "Working…";
            message.Foreground = new SolidColorBrush(Color.Parse("#94A3B8"));
            var (success, text) = await work();
            message.Text = text;
            message.Foreground = new SolidColorBrush(Color.Parse(success ? "#34D399" : "#F87171"));
            b.IsEnabled = true;
            Refresh();
        }

        activate.Click += async (_, _) => await DoActivate(activate, () => LicenseService.ActivateAsync(keyBox.Text ?? ""));
        // Pressing Enter in the key box follows the same path as clicking Activate, passing an
        // empty string when the box has no text.
        keyBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                await DoActivate(activate, () => LicenseService.ActivateAsync(keyBox.Text ?? ""));
            }
        };
        deactivate.Click += async (_, _) =>
        {
            // Deactivation asks for confirmation first. ConfirmAsync is true only when the first
            // button, Deactivate, is chosen, so cancelling or closing the prompt leaves the
            // license untouched.
            if (await MessageDialog.ConfirmAsync(dialog, "Deactivate", "Remove the license from this computer? Exported videos will get the watermark again until you re-activate.", "Deactivate", "Cancel"))
            {
                await DoActivate(deactivate, LicenseService.DeactivateAsync);
            }
        };
        buy.Click += (_, _) => PlatformHelpers.OpenUrl(LicenseService.BuyUrl);
        close.Click += (_, _) => dialog.Close();

        // Called before the layout is built so the first render already matches the current
        // license state.
        Refresh();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(22, 20),
            Children =
            {
                new TextBlock { Text = "ClipMyKid License", FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) },
                status,
                keyBox,
                message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { deactivate, buy, activate, close }
                }
            }
        };

        // The returned task completes only when the dialog closes.
        await dialog.ShowDialog(owner);
    }
}
