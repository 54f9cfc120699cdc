using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClipMyKid.Desktop;
using ClipMyKid.Models;
using ClipMyKid.Services;

[assembly: AvaloniaTestApplication(typeof(ClipMyKid.Tests.MainWindowTests))]

namespace ClipMyKid.Tests;

/// <summary>
/// Shares a collection with SeasonLibraryStoreTests so xUnit never runs the two classes in
/// parallel, since both read and write the same season library folder.
/// </summary>
[Collection("Season library")]
public class MainWindowTests
{
    /// <summary>The app as Program builds it, on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Polls every 50 ms until the condition holds or the deadline passes. The final assert makes a
    /// timeout fail the test instead of letting it go on with a half-ready window. The 120 s
    /// default leaves room for a full scan of the demo video.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> done, int seconds = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.True(done(), "timed out");
    }

    /// <summary>
    /// A new window loads and scans the demo on its own, so tests start only after the status bar
    /// reports "Scan complete". UpdateLayout then makes sure list containers and bounds exist
    /// before tests look them up.
    /// </summary>
    private static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        await WaitUntilAsync(() => window.TxtStatusBar.Text?.StartsWith("Scan complete") == true);
        window.UpdateLayout();
        return window;
    }

    private static List<DetectedClip> Plays(MainWindow w) => w.ClipsListBox.Items.Cast<DetectedClip>().ToList();

    private static T Find<T>(Visual root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(match);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches only buttons whose Content is a plain string equal to the label. First throws if
    /// there is none.
    /// </summary>
    private static void Click(Visual root, string content) => Click(Find<Button>(root, b => b.Content as string == content));

    /// <summary>Waits for a message dialog over the window, closes it with a button, returns its text.</summary>
    private static async Task<string> AnswerDialogAsync(Window owner, string button)
    {
        // Dialogs are looked for as windows owned by the given window, and only the first one is
        // read.
        await WaitUntilAsync(() => owner.OwnedWindows.Count > 0, 30);
        var dialog = owner.OwnedWindows[0];
        dialog.UpdateLayout();
        // The text is gathered before the click because closing the dialog takes its visuals away.
        var text = string.Join("\n", dialog.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Click(dialog, button);
        // Waiting for the dialog to close keeps the next AnswerDialogAsync call from picking up
        // this same dialog.
        await WaitUntilAsync(() => owner.OwnedWindows.Count == 0);
        return text;
    }

    [AvaloniaFact]
    public async Task OnStartTheDemoGameIsLoadedScannedAndItsPlaysListed()
    {
        var window = await OpenMainWindowAsync();

        Assert.StartsWith("SidelineDemo_Kid12_Game.mp4  (960x540 @ 24 fps)", window.ActiveFileNameText.Text);
        Assert.Equal(3, window.ClipsListBox.ItemCount);
        Assert.StartsWith("Scan complete! Found 3 plays for Leo #12", window.TxtStatusBar.Text);
        Assert.StartsWith("3 Plays • ", window.TxtClipsSummaryBadge.Text);
        Assert.Equal(3, window.Timeline.Clips.Count);
        Assert.False(window.EmptyClipsPlaceholder.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AClipCardShowsItsPlayAndItsTickDecidesTheExport()
    {
        var window = await OpenMainWindowAsync();
        var clip = Plays(window)[0];
        var card = window.ClipsListBox.ContainerFromIndex(0)!;

        var texts = card.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(clip.TimeRangeFormatted, texts);
        Assert.Contains("NUMBER", texts);
        Assert.Contains(clip.TriggerSummary, texts);
        Assert.Contains(clip.DurationFormatted, texts);
        Assert.NotNull(card.GetVisualDescendants().OfType<Image>().Single().Source);

        // RunJobs lets the queued binding and summary updates run before the asserts read them.
        card.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = false;
        Dispatcher.UIThread.RunJobs();

        Assert.False(clip.IsSelectedForExport);
        // The badge still counts all 3 plays, but its seconds add up only the ticked ones, which
        // now excludes plays[0].
        var ticked = Plays(window).Skip(1).Sum(c => c.DurationSeconds);
        Assert.Equal($"3 Plays • {ticked:0.0}s", window.TxtClipsSummaryBadge.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TransportSelectionAndTimelineMoveThePlayhead()
    {
        var window = await OpenMainWindowAsync();
        var plays = Plays(window);

        // Selecting play 0 first and then play 1 shows that the highlight leaves the card that was
        // selected before.
        window.ClipsListBox.SelectedItem = plays[0];
        window.ClipsListBox.SelectedItem = plays[1];
        window.UpdateLayout();
        // Only the selected card wears the emerald border.
        IBrush? CardBorder(int i) => Find<Border>(window.ClipsListBox.ContainerFromIndex(i)!, b => b.Classes.Contains("card")).BorderBrush;
        Assert.Equal(Color.Parse("#10B981"), ((ISolidColorBrush)CardBorder(1)!).Color);
        Assert.NotEqual(Color.Parse("#10B981"), ((ISolidColorBrush)CardBorder(0)!).Color);
        Assert.Equal(DetectedClip.FormatTime(plays[1].PeakTimestampSeconds), window.TxtCurrentTime.Text);
        // The diagnostics panel shows the scan's reading at the peak.
        Assert.Contains("OCR Lock", window.TxtFrameReasonBadge.Text);
        // For example, a PeakConfidence of 0.874 gives "87%".
        Assert.Equal($"{Math.Round(plays[1].PeakConfidence * 100):0}%", window.TxtCombinedScorePct.Text);
        Assert.True(window.BarOcrScore.Value >= 0.62);
        window.ChkShowHudOverlay.IsChecked = false;
        Click(window, "+3s");
        Assert.Equal(DetectedClip.FormatTime(plays[1].PeakTimestampSeconds + 3), window.TxtCurrentTime.Text);

        // From play #2 this jumps to play #3 and starts the preview playing.
        Click(window, "⏭");
        Assert.True(window.PlayingClipBanner.IsVisible);
        Assert.StartsWith("▶ PREVIEWING PLAY #3:", window.TxtPlayingClipBanner.Text);
        Assert.Equal("⏸  Pause", window.TxtPlayPause.Text);
        // The Play/Pause button is found by its Content being the TxtPlayPause text block itself.
        Click(Find<Button>(window, b => b.Content == window.TxtPlayPause));
        Assert.Equal("▶  Play", window.TxtPlayPause.Text);

        // A click at the middle of the timeline seeks to the middle of the game.
        var middle = window.Timeline.TranslatePoint(new Point(window.Timeline.Bounds.Width / 2, 20), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        // Half of the timeline landing on 0:15.0 means the demo game is expected to be 30 s long.
        Assert.Equal("0:15.0", window.TxtCurrentTime.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TuningSlidersAndSportPresetsRebuildThePlays()
    {
        var window = await OpenMainWindowAsync();
        var firstStart = Plays(window)[0].StartSeconds;
        var sliders = window.GetVisualDescendants().OfType<Slider>().ToList();

        // The first slider sets sensitivity and the second sets the pre-roll padding. The padding
        // label is awaited because the rebuild is not immediate.
        sliders[0].Value = 0.9;
        sliders[1].Value = 0.5;
        await WaitUntilAsync(() => window.TxtPaddingValue.Text == "-0.5s / +2.0s", 5);
        Assert.Equal("90% (Strict Number Match)", window.TxtSensitivityValue.Text);
        // Cutting the pre-roll from 1.5 s to 0.5 s moves the first play's start later.
        await WaitUntilAsync(() => Plays(window).Count > 0 && Plays(window)[0].StartSeconds > firstStart, 5);

        // The preset applies its padding and sport to the profile before the asserts run, with no
        // wait.
        window.RbSportBaseball.IsChecked = true;
        Assert.Equal("-2.0s / +4.0s", window.TxtPaddingValue.Text);
        Assert.Equal(SportType.BaseballDiamond, ((PlayerProfile)window.DataContext!).Sport);
        window.Close();
    }

    [AvaloniaFact]
    public async Task KitSwatchesBookmarksAndTaggingUpdateTheKid()
    {
        var window = await OpenMainWindowAsync();
        var profile = (PlayerProfile)window.DataContext!;

        // The second swatch is the crimson kit, stored as BGR (45, 45, 205).
        Click(window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("swatch")).ElementAt(1));
        Assert.Equal("Crimson Red Kit + #12 OCR", window.TxtTagStatusTitle.Text);
        Assert.Equal(new OpenCvSharp.Scalar(45, 45, 205), profile.JerseyColorBgr);

        // A bookmark is added as a fourth entry alongside the three scanned plays.
        Click(window, "＋ Bookmark");
        Assert.Equal(4, window.ClipsListBox.ItemCount);
        Assert.Contains(Plays(window), p => p.KindLabel == "BOOKMARK");

        // Drag a box on the video in tag mode.
        Click(window.BtnStartTagMode);
        Assert.True(window.TagModeBanner.IsVisible);
        var image = window.VideoDisplayImage;
        // Converts fractions of the video image into window coordinates. The box drawn here runs
        // from (45%, 45%) to (55%, 70%).
        Point At(double fx, double fy) => image.TranslatePoint(new Point(image.Bounds.Width * fx, image.Bounds.Height * fy), window)!.Value;
        window.MouseDown(At(0.45, 0.45), MouseButton.Left);
        window.MouseMove(At(0.55, 0.70));
        window.MouseUp(At(0.55, 0.70), MouseButton.Left);
        Assert.Equal("Visual + Color Lock (#12)", window.TxtTagStatusTitle.Text);
        Assert.True(profile.HasVisualTag);
        Assert.False(window.TagModeBanner.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExportsNeedATickedPlayAndWriteWatermarkedMp4s()
    {
        var window = await OpenMainWindowAsync();
        var plays = Plays(window);
        // With nothing ticked, the highlight reel export must refuse and show a dialog.
        foreach (var p in plays) p.IsSelectedForExport = false;

        Click(window.BtnExportHighlightReel);
        Assert.Contains("No Plays to Export", await AnswerDialogAsync(window, "OK"));

        plays[0].IsSelectedForExport = true;
        Click(window.BtnExportIndividualClips);
        var message = await AnswerDialogAsync(window, "Close");
        Assert.Contains("Exported 1 share-ready plays", message);
        Assert.Contains("Made with ClipMyKid", message);
        // The export folder lies under the temporary HOME set by TestData, so only this run's
        // files are found. A phone export is 720x1280.
        var file = Assert.Single(Directory.GetFiles(PlatformHelpers.ExportFolder, "Leo_12_Play01_Phone_*.mp4"));
        using var video = new OpenCvSharp.VideoCapture(file);
        Assert.Equal((720, 1280), (video.FrameWidth, video.FrameHeight));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SavingToTheSeasonReplacesTheGamesPlaysAndTheSeasonWindowShowsThem()
    {
        var window = await OpenMainWindowAsync();

        Click(window.BtnSaveToSeason);
        // Saving without a game title prompts for one and saves nothing.
        Assert.Contains("Name the Game", await AnswerDialogAsync(window, "OK"));
        window.TxtGameTitle.Text = "vs Eagles";
        // Saving twice must still leave one game with 3 plays: a second save replaces the game's
        // plays rather than appending to them.
        Click(window.BtnSaveToSeason);
        Click(window.BtnSaveToSeason);

        var library = SeasonLibraryStore.Load();
        var game = Assert.Single(library.Games, g => g.Title == "vs Eagles");
        Assert.Equal(3, game.Clips.Count);
        Assert.Contains(window.CmbSavedKids.Items.Cast<KidRecord>(), k => k.Name == "Leo");

        var season = new SeasonWindow(window);
        season.Show(window);
        await WaitUntilAsync(() => season.LstPlays.ItemCount == 3, 10);
        Assert.Equal(game.Id, ((GameRecord)season.LstGames.SelectedItem!).Id);
        ((PlayRow)season.LstPlays.Items[0]!).IsFavorite = true;
        Assert.True(SeasonLibraryStore.Load().Games.Single(g => g.Id == game.Id).Clips[0].IsFavorite);
        Assert.StartsWith("3 plays from 1 games", season.TxtSeasonReelHint.Text);

        Click(season.BtnOpenGame);
        await WaitUntilAsync(() => window.TxtStatusBar.Text?.StartsWith("Opened vs Eagles") == true, 10);
        Assert.Equal(3, window.ClipsListBox.ItemCount);

        // A library that can't be saved keeps the game and its thumbnails.
        var blocker = Directory.CreateDirectory(Path.Combine(SeasonLibraryStore.Folder, "library.json.tmp"));
        Click(season.BtnDeleteGame);
        // Removing a game asks for confirmation first, then reports the failed save in a second
        // dialog.
        await AnswerDialogAsync(season, "Remove");
        Assert.Contains("Couldn't save", await AnswerDialogAsync(season, "OK"));
        Assert.Contains(season.LstGames.Items.Cast<GameRecord>(), g => g.Id == game.Id);
        Assert.True(File.Exists(game.Clips[0].ThumbnailFile));
        blocker.Delete();

        Click(season.BtnDeleteGame);
        Assert.Contains("Remove Game", await AnswerDialogAsync(season, "Remove"));
        // The removal completes in the background, so the stored library is polled.
        await WaitUntilAsync(() => SeasonLibraryStore.Load().Games.All(g => g.Id != game.Id), 10);
        season.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task AScanCanBeCancelledAndTheDemoRebuiltAndRescanned()
    {
        var window = await OpenMainWindowAsync();

        Click(window.BtnScanVideo);
        Assert.True(window.ScanProgressPanel.IsVisible);
        // A second click on the scan button cancels the running scan.
        Click(window.BtnScanVideo);
        await WaitUntilAsync(() => window.TxtStatusBar.Text == "Scan canceled.", 30);
        Assert.False(window.ScanProgressPanel.IsVisible);

        var demo = Path.Combine(PlatformHelpers.SampleFolder, "SidelineDemo_Kid12_Game.mp4");
        // The file's write time shows that the demo was really regenerated.
        var before = File.GetLastWriteTimeUtc(demo);
        Click(window.BtnGenerateDemo);
        await WaitUntilAsync(() => window.TxtStatusBar.Text?.StartsWith("Scan complete") == true);
        Assert.True(File.GetLastWriteTimeUtc(demo) > before);
        Assert.Equal(3, window.ClipsListBox.ItemCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheLicenceDialogPassesTheKeyToTheLicenceServerAndStaysFree()
    {
        var window = await OpenMainWindowAsync();
        Assert.Equal("Unlock", window.TxtLicenseButton.Text);

        Click(window.BtnLicense);
        await WaitUntilAsync(() => window.OwnedWindows.Count > 0, 10);
        var dialog = window.OwnedWindows[0];
        dialog.UpdateLayout();
        // No license server is reachable during tests, so activation must fall back to the free
        // version.
        Find<TextBox>(dialog, _ => true).Text = "CMK-1234-ABCD";
        Click(dialog, "Activate");
        await WaitUntilAsync(() => dialog.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text?.StartsWith("The license server can't be reached") == true), 10);
        Assert.Contains("free version", await AnswerDialogAsync(window, "Close"));
        Assert.False(LicenseService.IsLicensed);
        Assert.Equal("Unlock", window.TxtLicenseButton.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFileThatIsNotAVideoShowsTheLoadError()
    {
        var window = await OpenMainWindowAsync();
        var notVideo = Path.Combine(TestData.Root, "notes.txt");
        File.WriteAllText(notVideo, "not a video");
        var item = new DataTransferItem();
        item.SetFile((await window.StorageProvider.TryGetFileFromPathAsync(notVideo))!);
        var data = new DataTransfer();
        data.Add(item);

        // Enter, over and drop are sent in the order a real drag delivers them.
        foreach (var kind in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(new Point(400, 300), kind, data, DragDropEffects.Copy, RawInputModifiers.None);

        Assert.Contains("Video Load Error", await AnswerDialogAsync(window, "OK"));
        // A failed load leaves the demo video loaded.
        Assert.StartsWith("SidelineDemo_Kid12_Game.mp4", window.ActiveFileNameText.Text);
        window.Close();
    }

    [Fact]
    public void OffWindowsAndMacTheBuiltInDigitTemplatesReadTheNumbers()
    {
        // This is a plain Fact with no UI needed. The expected result holds on hosts other than
        // Windows and macOS.
        PlatformOcr.Install();

        Assert.Equal("Built-in templates", PlatformOcr.Name);
        Assert.Null(JerseyOcrRecognizer.PlatformTextReader);
    }
}
