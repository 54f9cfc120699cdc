using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClipMyKid.Models;
using ClipMyKid.Desktop;

[assembly: AvaloniaTestApplication(typeof(ClipMyKid.Tests.MainWindowTests))]

namespace ClipMyKid.Tests;

public class MainWindowTests
{
    /// <summary>The app as Program builds it, on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    internal static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (window.ClipsListBox.ItemCount == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        return window;
    }

    [AvaloniaFact]
    public async Task OnStartTheDemoGameIsLoadedScannedAndItsPlaysListed()
    {
        var window = await OpenMainWindowAsync();

        Assert.StartsWith("SidelineDemo_Kid12_Game.mp4  (960x540 @ 24 fps)", window.ActiveFileNameText.Text);
        Assert.Equal(3, window.ClipsListBox.ItemCount);
        Assert.StartsWith("Scan complete! Found 3 plays for Leo #12", window.TxtStatusBar.Text);
        Assert.StartsWith("3 Plays • ", window.TxtClipsSummaryBadge.Text);
        Assert.False(window.EmptyClipsPlaceholder.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AClipCardShowsItsPlayAndItsTickDecidesTheExport()
    {
        var window = await OpenMainWindowAsync();
        var clip = Assert.IsType<DetectedClip>(window.ClipsListBox.Items[0]);
        window.UpdateLayout();
        var card = window.ClipsListBox.ContainerFromIndex(0)!;

        var texts = card.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(clip.TimeRangeFormatted, texts);
        Assert.Contains("NUMBER", texts);
        Assert.Contains(clip.TriggerSummary, texts);
        Assert.Contains(clip.DurationFormatted, texts);
        Assert.NotNull(card.GetVisualDescendants().OfType<Image>().Single().Source);

        card.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = false;
        Dispatcher.UIThread.RunJobs();

        Assert.False(clip.IsSelectedForExport);
        var ticked = window.ClipsListBox.Items.Cast<DetectedClip>().Skip(1).Sum(c => c.DurationSeconds);
        Assert.Equal($"3 Plays • {ticked:0.0}s", window.TxtClipsSummaryBadge.Text);
        window.Close();
    }
}
