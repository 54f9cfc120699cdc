/*
 * Turns the ticked plays in the clip list into MP4 files, either one reel or one file per play,
 * and also handles timeline scrubbing, picking music, sport presets, saving plays to the season
 * library and reopening them, and the license badge. Both export handlers filter and sort the
 * ticked clips, then build a ReelOptions from the Game tab controls and a ReelClip list. The
 * ReelClip list falls back to telemetry when a clip has no stored track. Both then go through
 * RenderReelAsync, whose _isRendering flag and disabled buttons allow one render at a time. The
 * shared state is _detectedClips, _profile, _telemetryHistory and _library, and the flags
 * _suppressSportPreset and _suppressKidSelection stop event handlers from firing while controls
 * are set from code.
 */
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClipMyKid.Models;
using ClipMyKid.Services;
using OpenCvSharp;

namespace ClipMyKid.Desktop;

/// <summary>
/// MainWindow — GAME highlights. Season library, per-game tuning, and the
/// shareable highlight-reel pipeline (MP4 with title, kid spotlight, smooth
/// fades, optional music).
/// </summary>
public partial class MainWindow : Avalonia.Controls.Window
{
    #region Timeline input

    private void Timeline_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Nothing happens unless a scrub is in progress. Seeks during the drag skip the live
        // single-frame analysis, so each pointer move only repositions the video.
        if (!_isScrubbingTimeline) return;
        double t = Timeline.TimeAt(e.GetPosition(Timeline).X);
        SeekToTimestamp(t, runLiveSingleFrameAnalysis: false);
    }

    private void Timeline_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isScrubbingTimeline) return;
        // The flag is cleared and the pointer capture released before the final seek. The live
        // analysis then runs once, at the drop position.
        _isScrubbingTimeline = false;
        e.Pointer.Capture(null);
        double t = Timeline.TimeAt(e.GetPosition(Timeline).X);
        SeekToTimestamp(t, runLiveSingleFrameAnalysis: true);
    }

    #endregion

    #region Export

    private async void BtnExportHighlightReel_Click(object? sender, RoutedEventArgs e)
    {
        // Ticked plays are sorted by start time so the reel plays in game order, whatever order
        // the list holds them in.
        var selected = _detectedClips.Where(c => c.IsSelectedForExport).OrderBy(c => c.StartSeconds).ToList();
        if (string.IsNullOrEmpty(_currentVideoPath) || selected.Count == 0)
        {
            await MessageDialog.InfoAsync(this, "No Plays to Export",
                "Scan a video (or bookmark a play) and keep at least one play ticked before exporting.");
            return;
        }

        var options = BuildReelOptions();
        var reelClips = BuildReelClips(selected);

        // For example, player "Star", jersey "7", title "vs Eagles" and the Square format give
        // "Star_7_vs_Eagles_Square_143015.mp4". With an empty title, SafeName trims the trailing
        // underscore and the name starts "Star_7". The HHmmss stamp keeps repeated exports from
        // overwriting each other unless they fall in the same second.
        string outPath = Path.Combine(_exportFolder,
            $"{SafeName($"{_profile.PlayerName}_{_profile.JerseyNumber}_{options.GameTitle}")}" +
            $"_{FormatTag(options.Format)}_{DateTime.Now:HHmmss}.mp4");

        // A null result means the render was refused or failed, and RenderReelAsync has already
        // told the user, so the handler just stops.
        string? result = await RenderReelAsync(reelClips, options, outPath);
        if (result is null) return;

        TxtExportPathHint.Text = "Saved: " + Path.GetFileName(result);
        if (await MessageDialog.ConfirmAsync(this, "Highlight Reel Ready",
                "Your highlight reel is ready:\n" + result + WatermarkNote() + "\n\nShow it in the folder?",
                "Show File", "Close"))
        {
            PlatformHelpers.RevealInFileManager(result, _exportFolder);
        }
    }

    private async void BtnExportIndividualClips_Click(object? sender, RoutedEventArgs e)
    {
        var selected = _detectedClips.Where(c => c.IsSelectedForExport).OrderBy(c => c.StartSeconds).ToList();
        if (string.IsNullOrEmpty(_currentVideoPath) || selected.Count == 0)
        {
            await MessageDialog.InfoAsync(this, "No Plays to Export",
                "Scan a video (or bookmark a play) and keep at least one play ticked before exporting.");
            return;
        }

        var options = BuildReelOptions();
        // Single-play files get no title card. Each file is captioned "PLAY n" with its clip
        // number instead.
        options.TitleCard = false;
        var files = new List<string>();
        for (int i = 0; i < selected.Count; i++)
        {
            var c = selected[i];
            var reelClips = BuildReelClips(new[] { c });
            reelClips[0].Caption = $"PLAY {c.ClipNumber}";
            string path = Path.Combine(_exportFolder,
                $"{SafeName(_profile.PlayerName + "_" + _profile.JerseyNumber)}_Play{c.ClipNumber:00}_{FormatTag(options.Format)}_{DateTime.Now:HHmmss}.mp4");
            // The prefix reads like "Play 2 of 5: " in the status bar. When one render returns
            // null the loop stops, so files made earlier stay on disk but no summary dialog
            // appears.
            string? result = await RenderReelAsync(reelClips, options, path, $"Play {i + 1} of {selected.Count}: ");
            if (result is null) return;
            files.Add(result);
        }

        TxtExportPathHint.Text = $"Exported {files.Count} MP4 plays";
        if (files.Count > 0 && await MessageDialog.ConfirmAsync(this, "Plays Exported",
                $"Exported {files.Count} share-ready plays to:\n{_exportFolder}{WatermarkNote()}\n\nShow them in the folder?",
                "Show Files", "Close"))
        {
            // Only the first exported file is handed to the file manager, along with the export
            // folder.
            PlatformHelpers.RevealInFileManager(files[0], _exportFolder);
        }
    }

    /// <summary>Renders one reel with the overlay stage and progress display.</summary>
    internal async Task<string?> RenderReelAsync(IReadOnlyList<ReelClip> clips, ReelOptions options,
        string outPath, string statusPrefix = "")
    {
        // This guard stops a second render from starting while one is running, since the async
        // void click handlers can be re-entered during the await below.
        if (_isRendering)
        {
            await MessageDialog.InfoAsync(this, "Busy", "A reel is already being made — please wait for it to finish.");
            return null;
        }

        // Each distinct source path is checked before any work starts. A reel mixing several
        // videos is refused as a whole if any one is gone. An empty path from BuildReelClips also
        // ends up in this list.
        var missing = clips.Select(c => c.SourcePath).Distinct().Where(p => !File.Exists(p)).ToList();
        if (missing.Count > 0)
        {
            await MessageDialog.InfoAsync(this, "Video Missing",
                "These game videos were moved or deleted, so their plays can't be used:\n\n" + string.Join("\n", missing));
            return null;
        }

        // The flag is set, the export buttons disabled and playback stopped before rendering, and
        // the finally block undoes all of these.
        _isRendering = true;
        SetExportButtonsEnabled(false);
        StopPlayback();
        // The overlays are declared outside the try so the finally block can dispose them, even
        // when Create or the render throws.
        ReelOverlays? overlays = null;
        try
        {
            overlays = ReelOverlays.Create(options, clips);
            // Progress<T> posts each report to the context it was created on. Because it is built
            // here on the UI thread, writing TxtStatusBar from the callback works.
            var progress = new Progress<string>(msg => TxtStatusBar.Text = statusPrefix + msg);
            string result = await ReelComposer.RenderAsync(clips, options, overlays, outPath, progress);
            TxtStatusBar.Text = statusPrefix + "Saved " + Path.GetFileName(result);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from overlay creation or rendering becomes a status-bar message and a
            // dialog, and null is returned instead of rethrowing.
            TxtStatusBar.Text = "Export failed: " + ex.Message;
            await MessageDialog.InfoAsync(this, "Export Error", "Export failed:\n" + ex.Message);
            return null;
        }
        finally
        {
            overlays?.Dispose();
            _isRendering = false;
            SetExportButtonsEnabled(true);
        }
    }

    private void SetExportButtonsEnabled(bool enabled)
    {
        BtnExportHighlightReel.IsEnabled = enabled;
        BtnExportIndividualClips.IsEnabled = enabled;
        // Save to Season is disabled along with the exports, so the library can't be changed while
        // a reel is rendering.
        BtnSaveToSeason.IsEnabled = enabled;
    }

    /// <summary>Current Game tab → render options.</summary>
    internal ReelOptions BuildReelOptions()
    {
        // The format is Square if that radio is checked, otherwise Landscape if checked, and
        // otherwise Vertical 9:16. The accent colour copies the jersey colour's three BGR
        // channels. A watermark is requested whenever LicenseService reports no license.
        var options = new ReelOptions
        {
            Format = RbFormatSquare.IsChecked == true ? ReelFormat.Square11
                   : (RbFormatLandscape.IsChecked == true ? ReelFormat.Landscape : ReelFormat.Vertical916),
            TitleCard = ChkReelTitle.IsChecked == true,
            KidSpotlight = ChkReelSpotlight.IsChecked == true,
            SlowMoReplay = ChkReelSlowMo.IsChecked == true,
            SmoothFades = ChkReelFades.IsChecked == true,
            MusicPath = _musicPath,
            KidName = _profile.PlayerName,
            JerseyNumber = _profile.JerseyNumber,
            GameTitle = (TxtGameTitle.Text ?? "").Trim(),
            GameDate = ParseGameDate(),
            Headline = "GAME HIGHLIGHTS",
            AccentBgr = new[] { _profile.JerseyColorBgr.Val0, _profile.JerseyColorBgr.Val1, _profile.JerseyColorBgr.Val2 },
            Watermark = !LicenseService.IsLicensed
        };
        return options;
    }

    /// <summary>
    /// The source path falls back from the clip's own video to the current video, then to "". The
    /// empty path then fails the File.Exists check in RenderReelAsync.
    /// </summary>
    private List<ReelClip> BuildReelClips(IEnumerable<DetectedClip> clips)
        => clips.Select(c => new ReelClip
        {
            SourcePath = c.SourceVideoPath ?? _currentVideoPath ?? "",
            StartSeconds = c.StartSeconds,
            EndSeconds = c.EndSeconds,
            PeakSeconds = c.PeakTimestampSeconds,
            Track = c.Track.Count > 0 ? c.Track : TrackFromTelemetry(c.StartSeconds, c.EndSeconds)
        }).ToList();

    /// <summary>Fallback tracking path when a clip has no stored track.</summary>
    private List<TrackPoint> TrackFromTelemetry(double start, double end)
    {
        // The confidence floor sits 0.12 below the sensitivity setting but never below 0.42. A
        // threshold of 0.60 gives 0.48, and 0.50 gives 0.42. Samples within half a second either
        // side of the clip are used, but only those that have a target box.
        double trackMin = Math.Max(0.42, _profile.SensitivityThreshold - 0.12);
        return _telemetryHistory
            .Where(t => t.TimestampSeconds >= start - 0.5 && t.TimestampSeconds <= end + 0.5
                        && t.TargetBox.HasValue && t.CombinedConfidence >= trackMin)
            .Select(t => new TrackPoint
            {
                T = t.TimestampSeconds,
                X = t.TargetBox!.Value.X,
                Y = t.TargetBox.Value.Y,
                W = t.TargetBox.Value.Width,
                H = t.TargetBox.Value.Height,
                Confidence = t.CombinedConfidence
            })
            .ToList();
    }

    /// <summary>
    /// The text is parsed with the current culture and the time part is dropped. Empty or
    /// unparseable text falls back to today.
    /// </summary>
    private DateTime ParseGameDate() => DateTime.TryParse(TxtGameDate.Text, out var d) ? d.Date : DateTime.Today;

    /// <summary>
    /// Landscape, like any other format value, maps to "Wide".
    /// </summary>
    private static string FormatTag(ReelFormat f) => f switch
    { ReelFormat.Vertical916 => "Phone", ReelFormat.Square11 => "Square", _ => "Wide" };

    private static string SafeName(string input)
    {
        // Each run of characters other than word characters, '-' and '#' becomes one underscore,
        // and underscores at the ends are trimmed. For example, "vs. Eagles!" becomes "vs_Eagles".
        // When nothing remains, "ClipMyKid" is used.
        string safe = Regex.Replace(input.Trim(), @"[^\w\-#]+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "ClipMyKid" : safe;
    }

    #endregion

    #region Music

    private async void BtnPickMusic_Click(object? sender, RoutedEventArgs e)
    {
        // Picking music is only allowed when MacEncoder.CanAddMusic is true. Otherwise the user
        // gets the ffmpeg install hint.
        if (!MacEncoder.CanAddMusic)
        {
            await MessageDialog.InfoAsync(this, "ffmpeg Needed",
                "Adding music needs the free ffmpeg tool on this computer.\n\n" + PlatformHelpers.FfmpegInstallHint);
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Pick a song for the highlight reel",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio") { Patterns = new[] { "*.mp3", "*.m4a", "*.wav", "*.aac", "*.flac" } },
                FilePickerFileTypes.All
            }
        });
        // A cancelled picker returns no files, and TryGetLocalPath returns null for items with no
        // local file path. In both cases the previous music choice is kept.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null) return;
        _musicPath = path;
        TxtMusicName.Text = Path.GetFileName(path);
        TxtMusicName.Foreground = Brushes.White;
        BtnClearMusic.IsVisible = true;
    }

    private void BtnClearMusic_Click(object? sender, RoutedEventArgs e)
    {
        _musicPath = null;
        TxtMusicName.Text = "No music";
        // The label goes back to the theme's secondary text brush, undoing the white set when a
        // song was picked.
        TxtMusicName.Foreground = (IBrush?)this.FindResource("TextSecondaryBrush");
        BtnClearMusic.IsVisible = false;
    }

    #endregion

    #region Edit Tuning — Sport, Season library, kid switching

    private void SportPreset_Changed(object? sender, RoutedEventArgs e)
    {
        // Radio buttons raise this event when they are unchecked too, so only a checked button
        // whose string Tag parses as a SportType gets through.
        if (sender is not RadioButton rb || rb.IsChecked != true || rb.Tag is not string s) return;
        if (!Enum.TryParse(s, out SportType sport)) return;
        _profile.Sport = sport;
        // The sport is always recorded, but the pre-roll and post-roll presets are applied only
        // after the window has loaded and when the change did not come from SelectSportRadio.
        if (!IsLoaded || _suppressSportPreset) return;

        (_profile.PreRollSeconds, _profile.PostRollSeconds) = sport switch
        {
            SportType.Basketball => (2.0, 1.5),
            SportType.BaseballDiamond => (2.0, 4.0),
            SportType.Hockey => (1.5, 2.0),
            _ => (1.5, 2.0)
        };
        UpdateTuningLabels();
        // When telemetry already exists and no scan is running, the clips are rebuilt so the new
        // roll times take effect at once.
        if (_telemetryHistory.Count > 0 && !_isScanning)
            RebuildClipsAndTimelineFromTelemetry();
    }

    private void SelectSportRadio(SportType sport)
    {
        // Setting IsChecked from code raises SportPreset_Changed. The flag stops that handler from
        // overwriting pre-roll and post-roll. Sport is assigned again after the check because no
        // event fires if the radio was already checked.
        _suppressSportPreset = true;
        try
        {
            RadioButton rb = sport switch
            {
                SportType.Basketball => RbSportBasketball,
                SportType.BaseballDiamond => RbSportBaseball,
                SportType.Hockey => RbSportHockey,
                _ => RbSportSoccer
            };
            rb.IsChecked = true;
            _profile.Sport = sport;
        }
        finally { _suppressSportPreset = false; }
    }

    internal void ReloadLibrary()
    {
        _library = SeasonLibraryStore.Load();
        // The flag stops assigning ItemsSource and SelectedItem from triggering ApplyKid. The kid
        // matching the current profile by name and jersey, ignoring case, is selected, or none if
        // there is no match.
        _suppressKidSelection = true;
        try
        {
            var kids = _library.Kids.OrderBy(k => k.Name).ToList();
            CmbSavedKids.ItemsSource = kids;
            CmbSavedKids.SelectedItem = kids.FirstOrDefault(k =>
                string.Equals(k.Name, _profile.PlayerName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(k.JerseyNumber, _profile.JerseyNumber, StringComparison.OrdinalIgnoreCase));
        }
        finally { _suppressKidSelection = false; }
    }

    private void CmbSavedKids_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or a reload under suppression leaves the profile untouched.
        if (_suppressKidSelection || CmbSavedKids.SelectedItem is not KidRecord kid) return;
        ApplyKid(kid);
        TxtStatusBar.Text = "Switched to " + kid.DisplayName + ". Open their game video and click SCAN.";
    }

    /// <summary>Point the matcher at a saved kid's jersey (color-only).</summary>
    internal void ApplyKid(KidRecord kid)
    {
        _profile.PlayerName = kid.Name;
        _profile.JerseyNumber = kid.JerseyNumber;
        _profile.Polarity = kid.Polarity;
        // ElementAtOrDefault yields 0 for any missing channel, so a short or empty colour array
        // gives zeros instead of throwing.
        _profile.JerseyColorBgr = new Scalar(kid.JerseyBgr.ElementAtOrDefault(0), kid.JerseyBgr.ElementAtOrDefault(1),
                                             kid.JerseyBgr.ElementAtOrDefault(2));
        _profile.JerseyColorHsv = new Scalar(kid.JerseyHsv.ElementAtOrDefault(0), kid.JerseyHsv.ElementAtOrDefault(1),
                                             kid.JerseyHsv.ElementAtOrDefault(2));
        // Switching kids moves matching to colour lock only. Any visual tag, histogram, template
        // and preview from the previous kid are cleared.
        _profile.HasColorLock = true;
        _profile.HasVisualTag = false;
        _profile.TaggedHistogram = null;
        _profile.TaggedTemplateBgr = null;
        _profile.TaggedPreviewJpeg = null;
        SelectSportRadio(kid.Sport);
        TxtTagStatusTitle.Text = "Kit Color + #" + kid.JerseyNumber + " OCR";
        UpdateTuningLabels();
    }

    private void BtnSeasonLibrary_Click(object? sender, RoutedEventArgs e)
        => new SeasonWindow(this).Show(this);

    private async void BtnSaveToSeason_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentVideoPath) || _detectedClips.Count == 0)
        {
            await MessageDialog.InfoAsync(this, "Nothing to Save", "Scan a game first — then save its plays to the season.");
            return;
        }
        string title = (TxtGameTitle.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            await MessageDialog.InfoAsync(this, "Name the Game", "Give this game a name first (for example 'vs Eagles') in the Game box on the right.");
            TxtGameTitle.Focus();
            return;
        }

        try
        {
            // Reload first so another open copy of the app can't lose its games.
            _library = SeasonLibraryStore.Load();
            // The kid and game records are taken from the freshly loaded library, so the changes
            // below apply to the copy that gets saved.
            var kid = SeasonLibraryStore.UpsertKid(_library, _profile);
            var game = SeasonLibraryStore.UpsertGame(_library, kid, title, ParseGameDate(), _profile.Sport);

            // Each video file is listed once per game, compared ignoring case. A game's list order
            // is the order its parts were first saved, and the sort below uses that order.
            if (!game.VideoParts.Contains(_currentVideoPath, StringComparer.OrdinalIgnoreCase))
                game.VideoParts.Add(_currentVideoPath);

            // Re-scanning a game replaces that file's saved plays instead of duplicating them.
            game.Clips.RemoveAll(c => string.Equals(c.SourcePath, _currentVideoPath, StringComparison.OrdinalIgnoreCase));
            int saved = 0;
            // Only ticked plays are saved, and the RemoveAll above has already dropped every saved
            // play for this file, so unticking a play and saving again removes it from the season.
            foreach (var c in _detectedClips.Where(c => c.IsSelectedForExport))
            {
                var sc = new SavedClip
                {
                    SourcePath = c.SourceVideoPath ?? _currentVideoPath!,
                    StartSeconds = c.StartSeconds,
                    EndSeconds = c.EndSeconds,
                    PeakSeconds = c.PeakTimestampSeconds,
                    PeakConfidence = c.PeakConfidence,
                    HasOcr = c.HasOcrConfirmation,
                    HasAction = c.HasHighAction,
                    Trigger = c.TriggerSummary,
                    Track = c.Track.Count > 0 ? c.Track : TrackFromTelemetry(c.StartSeconds, c.EndSeconds)
                };
                // The thumbnail is stored under the new clip's Id. That Id is also written back to
                // the detected clip, linking the on-screen play to its library entry.
                sc.ThumbnailFile = SeasonLibraryStore.SaveThumbnail(c.ThumbnailJpeg, sc.Id);
                c.LibraryClipId = sc.Id;
                game.Clips.Add(sc);
                saved++;
            }
            // Clips are ordered by video part, then by start time. For example, a play at 300 s in
            // part 1 comes before a play at 10 s in part 2. A source path missing from VideoParts
            // gets index -1 and sorts first.
            game.Clips.Sort((a, b) =>
            {
                int ida = game.VideoParts.FindIndex(p => string.Equals(p, a.SourcePath, StringComparison.OrdinalIgnoreCase));
                int idb = game.VideoParts.FindIndex(p => string.Equals(p, b.SourcePath, StringComparison.OrdinalIgnoreCase));
                return ida == idb ? a.StartSeconds.CompareTo(b.StartSeconds) : ida.CompareTo(idb);
            });

            SeasonLibraryStore.Save(_library);
            // The library is reloaded after saving so the kid picker shows a kid created by this
            // save.
            ReloadLibrary();
            // The part index is shown 1-based, for example " (video 2 of 3 for this game)", and
            // only when the game has more than one video.
            string partNote = game.VideoParts.Count > 1
                ? $" (video {game.VideoParts.FindIndex(p => string.Equals(p, _currentVideoPath, StringComparison.OrdinalIgnoreCase)) + 1} of {game.VideoParts.Count} for this game)" : "";
            TxtStatusBar.Text = $"Saved {saved} plays to {kid.DisplayName}'s season: {game.DisplayName}{partNote}.";
        }
        catch (Exception ex)
        {
            await MessageDialog.InfoAsync(this, "Save Failed", "Couldn't save to the season library:\n" + ex.Message);
        }
    }

    /// <summary>Opens a saved game back up with its plays, ready to re-tune or export.</summary>
    internal async void OpenSavedGame(GameRecord game, KidRecord? kid, string videoPath)
    {
        if (!File.Exists(videoPath))
        {
            await MessageDialog.InfoAsync(this, "Video Missing", "This game's video was moved or deleted:\n" + videoPath);
            return;
        }
        // Any running scan is cancelled before the profile and video change under it.
        _scanCts?.Cancel();

        if (kid is not null) ApplyKid(kid);

        TxtGameTitle.Text = game.Title;
        // The date is written in the current culture's short form, which ParseGameDate reads back
        // with the same culture.
        TxtGameDate.Text = game.Date.ToString("d");

        LoadVideoFile(videoPath);

        int n = 1;
        // Only this video's saved plays are loaded. They are renumbered from 1 in start-time
        // order, so the numbers can differ from those shown when the plays were saved.
        foreach (var c in game.Clips.Where(c => string.Equals(c.SourcePath, videoPath, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(c => c.StartSeconds))
        {
            _detectedClips.Add(new DetectedClip
            {
                ClipNumber = n,
                Title = $"{_profile.PlayerName} #{_profile.JerseyNumber} — Play {n}",
                StartSeconds = c.StartSeconds,
                EndSeconds = c.EndSeconds,
                PeakTimestampSeconds = c.PeakSeconds,
                PeakConfidence = c.PeakConfidence,
                HasOcrConfirmation = c.HasOcr,
                HasHighAction = c.HasAction,
                TriggerSummary = c.Trigger,
                SourceVideoPath = c.SourcePath,
                Track = c.Track,
                LibraryClipId = c.Id,
                ThumbnailJpeg = SeasonLibraryStore.LoadThumbnail(c.ThumbnailFile)
            });
            n++;
        }
        UpdateClipsSummaryBadge();
        RedrawTimeline();
        Activate();
        TxtStatusBar.Text = $"Opened {game.DisplayName} — {_detectedClips.Count} saved plays. Re-scan to re-tune them, or export a reel.";
    }

    internal string ExportFolder => _exportFolder;
    internal string CurrentKidName => _profile.PlayerName;
    internal void RevealInFileManager(string filePath) => PlatformHelpers.RevealInFileManager(filePath, _exportFolder);

    #endregion

    #region License

    private void UpdateLicenseButton()
    {
        bool licensed = LicenseService.IsLicensed;
        // Licensed shows a green tick, otherwise an amber "Unlock". The tooltip shows the license
        // status text or explains how to remove the watermark.
        TxtLicenseButton.Text = licensed ? "✓ Licensed" : "Unlock";
        TxtLicenseButton.Foreground = licensed
            ? new SolidColorBrush(Color.Parse("#34D399"))
            : new SolidColorBrush(Color.Parse("#FBBF24"));
        ToolTip.SetTip(BtnLicense, licensed ? LicenseService.StatusText
            : "Enter your license key to remove the watermark from exported videos");
    }

    private async void BtnLicense_Click(object? sender, RoutedEventArgs e)
        => await LicenseDialog.ShowAsync(this);

    private string WatermarkNote()
    {
        // While unlicensed, the note is returned only the first time this window asks for it.
        // Later exports get an empty string.
        if (LicenseService.IsLicensed || _shownWatermarkNote) return "";
        _shownWatermarkNote = true;
        return "\n\nFree version: the video has a small \"Made with ClipMyKid\" mark. Click \"Unlock\" to remove it.";
    }

    #endregion

    private void BtnOpenExportFolder_Click(object? sender, RoutedEventArgs e)
        => PlatformHelpers.RevealInFileManager(null, _exportFolder);
}
