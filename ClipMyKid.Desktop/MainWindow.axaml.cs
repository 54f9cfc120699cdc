/*
 * Loads a game video through an OpenCV capture, seeks to timestamps, and passes each decoded frame
 * to the HUD renderer, while also wiring the player profile, the clip list, the timeline and the
 * timers to the window. On startup the Loaded handler builds the demo video, loads it with
 * LoadVideoFile, seeks to 4.2 s and starts a full scan. LoadVideoFile swaps in the new capture,
 * derives fps, frame count and duration, then clears the old telemetry and clips. SeekToTimestamp
 * and the debounce timer read that shared state. Closing the window stops both timers, cancels any
 * scan, and disposes the capture, the frame buffer and the vision engine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using DrawingPoint = Avalonia.Point;
using Window = Avalonia.Controls.Window;
using OpenCvSharp;
using ClipMyKid.Models;
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

public partial class MainWindow : Window
{
    private readonly PlayerProfile _profile = new();
    private readonly BleacherVisionEngine _visionEngine = new();
    private readonly ObservableCollection<DetectedClip> _detectedClips = new();

    private readonly string _exportFolder = PlatformHelpers.ExportFolder;
    private readonly string _sampleFolder = PlatformHelpers.SampleFolder;

    private VideoCapture? _playbackCapture;
    private Mat? _currentRawFrame;
    private string? _currentVideoPath;
    private double _currentPlayheadSeconds;
    private WriteableBitmap? _frameBitmap;
    private readonly DispatcherTimer _playbackTimer;
    private readonly DispatcherTimer _tuningDebounce;
    private bool _isPlaying;
    private double? _activeClipStopSeconds;

    private CancellationTokenSource? _scanCts;
    private bool _isScanning;
    /// <summary>
    /// Per-frame results from a scan. The tuning debounce rebuilds clips from this list, so it is
    /// cleared whenever a new video is loaded.
    /// </summary>
    private List<FrameTelemetry> _telemetryHistory = new();
    /// <summary>
    /// Placeholder values used until a video loads. LoadVideoFile replaces all three, keeping the
    /// frame count at least 1.
    /// </summary>
    private double _videoFps = 24.0;
    private int _totalFrames = 1;
    private double _totalDurationSeconds = 30.0;
    private SeasonLibrary _library = new();
    private bool _isTagModeActive;
    private bool _isDraggingTagBox;
    private DrawingPoint _tagDragStartStagePoint;
    private DrawingPoint _tagDragStartImagePoint;
    private bool _isScrubbingTimeline;
    private int _renderVersion;
    private bool _suppressSelectionSeek;
    private string? _musicPath;
    private bool _suppressKidSelection;
    private bool _suppressSportPreset;
    private bool _isRendering;
    private bool _shownWatermarkNote;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _profile;
        _profile.PropertyChanged += (_, e) =>
        {
            // The `is` pattern binds tighter than `&&`, so this means "either property changed,
            // and the window is loaded". It keeps UpdateTuningLabels from running before the
            // controls exist.
            if (e.PropertyName is nameof(PlayerProfile.JerseyNumber)
                or nameof(PlayerProfile.PlayerName) && IsLoaded)
                UpdateTuningLabels();
        };
        ClipsListBox.ItemTemplate = BuildClipRowTemplate();
        CmbSavedKids.ItemTemplate = CreateItemTemplate();
        ClipsListBox.ItemsSource = _detectedClips;
        // The list box and the timeline share one collection, so clearing or rebuilding
        // _detectedClips updates both.
        Timeline.Clips = _detectedClips;

        Directory.CreateDirectory(_exportFolder);
        Directory.CreateDirectory(_sampleFolder);

        // The initial 38 ms interval only applies until a video loads. LoadVideoFile then sets it
        // from the fps, clamped to 16–60 ms.
        _playbackTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(38)
        };
        _playbackTimer.Tick += PlaybackTimer_Tick;

        _tuningDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _tuningDebounce.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per start. Tuning changes that keep
            // restarting it within 180 ms collapse into a single update.
            _tuningDebounce.Stop();
            UpdateTuningLabels();
            // Clips are re-derived from stored telemetry only when a finished scan left data and
            // no scan is running. Otherwise only the timeline is redrawn.
            if (_telemetryHistory.Count > 0 && !_isScanning)
                RebuildClipsAndTimelineFromTelemetry();
            else
                RedrawTimeline();
        };

        // Registering for both Direct and Bubble lets drags over child controls still reach the
        // window handlers.
        AddHandler(DragDrop.DragOverEvent, Window_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, Window_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        UpdateTuningLabels();
        // Post moves the button update onto the UI thread, whichever thread raises Changed.
        LicenseService.Changed += () =>
            Dispatcher.UIThread.Post(UpdateLicenseButton);
        UpdateLicenseButton();
        // The refresh runs without being awaited, and its result arrives through the Changed event
        // above.
        _ = LicenseService.RefreshAsync();
        TxtGameDate.Text = DateTime.Today.ToString("d");
        ReloadLibrary();
        await GenerateAndLoadDemoVideoAsync(autoScanAfterLoad: true);

        // Hidden capture mode for marketing/snapshot generation:
        //   ClipMyKid --snapshot out.png [--season-snapshot out.png]
        var args = Environment.GetCommandLineArgs();
        var snap = Array.IndexOf(args, "--snapshot");
        // Snapshot mode only runs when a path follows the flag. The 500 ms delay gives the freshly
        // loaded window time to lay out and render before capture.
        if (snap >= 0 && snap + 1 < args.Length)
        {
            await Task.Delay(500);
            SaveWindowSnapshot(this, args[snap + 1]);

            var seasonSnap = Array.IndexOf(args, "--season-snapshot");
            if (seasonSnap >= 0 && seasonSnap + 1 < args.Length)
            {
                TxtGameTitle.Text = "vs Eagles";
                // The save handler is called directly with a null sender, so the season window
                // opened next has a saved game to show.
                BtnSaveToSeason_Click(null, new RoutedEventArgs());
                await Task.Delay(300);
                var season = new SeasonWindow(this);
                season.Show(this);
                await Task.Delay(800);
                SaveWindowSnapshot(season, args[seasonSnap + 1]);
                season.Close();
            }

            // In snapshot mode the app always closes after capturing, whether or not a season
            // snapshot was requested.
            Close();
        }
    }

    private static void SaveWindowSnapshot(Window window, string path)
    {
        try
        {
            var size = window.Bounds.Size;
            // Bounds are in device-independent units, and rendering at 96 DPI makes them map
            // one-to-one to pixels. The casts truncate fractional sizes.
            using var bitmap = new RenderTargetBitmap(
                new Avalonia.PixelSize((int)size.Width, (int)size.Height),
                new Avalonia.Vector(96, 96));
            bitmap.Render(window);
            bitmap.Save(path);
        }
        catch (Exception ex)
        {
            // Failures are written beside the target path as a .err file instead of being thrown,
            // because the caller is an async void event handler.
            File.WriteAllText(path + ".err", ex.ToString());
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _playbackTimer.Stop();
        _tuningDebounce.Stop();
        _scanCts?.Cancel();
        _playbackCapture?.Dispose();
        _currentRawFrame?.Dispose();
        _visionEngine.Dispose();
    }

    // -------------------------------------------------------------------------
    // 30-SECOND SAMPLE GENERATION & LOADING
    // -------------------------------------------------------------------------
    private async Task GenerateAndLoadDemoVideoAsync(bool autoScanAfterLoad, bool forceRegenerate = false)
    {
        try
        {
            // Both load buttons stay disabled for the whole generate-load-scan sequence. The
            // finally block re-enables them even after an error.
            BtnGenerateDemo.IsEnabled = false;
            BtnOpenVideo.IsEnabled = false;

            ActiveFileNameText.Text = "Loading 30s demo youth game (#12)...";
            TxtStatusBar.Text = "Preparing a 30-second youth soccer video with #12 ball touches...";

            // Progress<T> created on the UI thread raises its callback back on that thread, so
            // setting the status text here is allowed.
            var progress = new Progress<double>(pct =>
            {
                TxtStatusBar.Text = $"Creating demo game footage... {pct:0}%";
            });

            string path = await SampleFootageGenerator.GenerateDemoBleacherVideoAsync(_sampleFolder, progress, forceRegenerate);

            _profile.PlayerName = "Leo";
            _profile.JerseyNumber = "12";
            SetJerseyColorPreset(new OpenCvSharp.Scalar(210, 95, 25), "Royal Blue Kit");

            // LoadVideoFile is async void and cannot be awaited. It only reaches an await on its
            // error-dialog path, so on success the capture is already set when the seek below
            // runs.
            LoadVideoFile(path);

            SeekToTimestamp(4.2, runLiveSingleFrameAnalysis: true);

            if (autoScanAfterLoad)
                await RunFullVideoScanAsync();
        }
        catch (Exception ex)
        {
            TxtStatusBar.Text = "Error creating demo video: " + ex.Message;
        }
        finally
        {
            BtnGenerateDemo.IsEnabled = true;
            BtnOpenVideo.IsEnabled = true;
        }
    }

    // -------------------------------------------------------------------------
    // LOAD REAL PHONE VIDEO FILE
    // -------------------------------------------------------------------------
    private async void LoadVideoFile(string filePath)
    {
        // A path that does not exist is ignored silently, with no message.
        if (!File.Exists(filePath)) return;

        StopPlayback();
        _scanCts?.Cancel();

        // The new file is opened into a separate variable first. If it fails to open, the current
        // video and its capture stay usable.
        var candidate = new VideoCapture(filePath, VideoCaptureAPIs.ANY);
        if (!candidate.IsOpened())
        {
            candidate.Dispose();
            await MessageDialog.InfoAsync(this, "Video Load Error",
                "Unable to open this video:\n" + filePath);
            return;
        }
        _playbackCapture?.Dispose();
        _playbackCapture = candidate;

        _currentVideoPath = filePath;
        // Fps values outside (1, 240) fall back to 30. For example, a reported 0 fps is treated as
        // 30.
        _videoFps = (_playbackCapture.Fps > 1.0 && _playbackCapture.Fps < 240.0) ? _playbackCapture.Fps : 30.0;
        // FrameCount can be 0 for some containers, and the floor of 1 keeps the duration non-zero.
        // For example, 900 frames at 30 fps gives 30 s.
        _totalFrames = Math.Max(1, _playbackCapture.FrameCount);
        _totalDurationSeconds = _totalFrames / _videoFps;
        // Example: 30 fps gives 33.3 ms, 120 fps gives 8.3 ms which is raised to 16, and 10 fps
        // gives 100 ms which is lowered to 60.
        _playbackTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(1000.0 / _videoFps, 16.0, 60.0));

        // Clearing the old telemetry stops the debounce timer from rebuilding clips that belong to
        // the previous video.
        _telemetryHistory.Clear();
        _detectedClips.Clear();
        UpdateClipsSummaryBadge();

        ActiveFileNameText.Text = $"{Path.GetFileName(filePath)}  ({_playbackCapture.FrameWidth}x{_playbackCapture.FrameHeight} @ {_videoFps:0.#} fps)";
        TxtTotalDuration.Text = DetectedClip.FormatTime(_totalDurationSeconds);

        SeekToTimestamp(0d, true);
        RedrawTimeline();
        TxtStatusBar.Text = "Loaded " + Path.GetFileName(filePath) + ". Tag your kid or click SCAN GAME to find highlights.";
    }

    private async void BtnOpenVideo_Click(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select game video from your phone or camera",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Videos") { Patterns = new[] { "*.mp4", "*.mov", "*.m4v", "*.mkv", "*.avi" } }, Avalonia.Platform.Storage.FilePickerFileTypes.All }
        });
        // TryGetLocalPath returns null for items without a local file path, and those picks are
        // ignored.
        string? path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (path != null) LoadVideoFile(path);
    }

    private async void BtnGenerateDemo_Click(object? sender, RoutedEventArgs e)
    {
        await GenerateAndLoadDemoVideoAsync(autoScanAfterLoad: true, forceRegenerate: true);
    }
    private void Window_DragOver(object? sender, DragEventArgs e)
    {
        // Any dragged file is accepted here. Whether it is a playable video is only checked when
        // LoadVideoFile tries to open it.
        e.DragEffects = e.DataTransfer.TryGetFile() is not null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    private void Window_Drop(object? sender, DragEventArgs e)
    {
        var path = e.DataTransfer.TryGetFile()?.TryGetLocalPath();
        if (path != null) LoadVideoFile(path);
    }

    // -------------------------------------------------------------------------
    // NAVIGATION & LIVE VIDEO DECODING ENGINES
    // -------------------------------------------------------------------------
    private void SeekToTimestamp(double targetSeconds, bool runLiveSingleFrameAnalysis = false)
    {
        if (_playbackCapture == null || !_playbackCapture.IsOpened()) return;

        // The playhead stores the clamped time, not the requested one, so seeks past the end land
        // on the duration.
        targetSeconds = Math.Clamp(targetSeconds, 0, _totalDurationSeconds);
        _currentPlayheadSeconds = targetSeconds;

        // The frame index is the time multiplied by the fps, rounded. For example, 4.2 s at 30 fps
        // gives frame 126. It is then clamped to the last valid frame.
        int targetIdx = (int)Math.Round(targetSeconds * _videoFps);
        targetIdx = Math.Clamp(targetIdx, 0, Math.Max(0, _totalFrames - 1));

        _playbackCapture.Set(VideoCaptureProperties.PosFrames, targetIdx);

        // One Mat is reused for every seek instead of allocating a new one per frame. It is
        // disposed when the window closes.
        _currentRawFrame ??= new Mat();
        // Reading advances the capture's position past this frame. The frame is only rendered if
        // the read succeeds, but the time label and timeline update either way.
        if (_playbackCapture.Read(_currentRawFrame) && !_currentRawFrame.Empty())
            RenderCurrentFrameWithHud(targetIdx, targetSeconds, runLiveSingleFrameAnalysis);

        TxtCurrentTime.Text = DetectedClip.FormatTime(_currentPlayheadSeconds);
        RedrawTimeline();
    }

    private async void RenderCurrentFrameWithHud(int frameIndex, double timestampSeconds, bool runLiveAnalysisIfNoHistory)
    {
        // This async void wrapper catches renderer exceptions and shows them in the status bar, so
        // a bad frame does not crash the window.
        try { await RenderCurrentFrameWithHudCoreAsync(frameIndex, timestampSeconds, runLiveAnalysisIfNoHistory); }
        catch (Exception ex) { TxtStatusBar.Text = "Preview error: " + ex.Message; }
    }
}
