/*
 * Drives the video view of the main window: a timer reads frames from an open capture, and each
 * frame is shown either raw or with a diagnostic HUD drawn from the telemetry sample nearest in
 * time. A dragged box or single click on the frame is mapped from screen space to video pixels and
 * handed to the vision engine as the kid's appearance lock, and colour swatches set the lock from
 * fixed BGR values instead. A full scan runs through the vision engine with live progress and
 * replaces the telemetry history, from which the clip list and timeline are rebuilt. Shared state
 * such as _isPlaying, _isScanning, _currentRawFrame and _renderVersion decides what each handler
 * may do at a given moment.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ClipMyKid.Models;
using ClipMyKid.Services;
using OpenCvSharp;

namespace ClipMyKid.Desktop
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Renders the current frame with telemetry, diagnostics and previews, running a one-off
        /// live analysis when no cached sample lies near the timestamp. After each await it
        /// compares its version token with _renderVersion and stops if a newer render began, so
        /// only the latest call updates the UI.
        /// </summary>
        private async Task RenderCurrentFrameWithHudCoreAsync(int frameIndex, double timestampSeconds, bool runLiveAnalysisIfNoHistory)
        {
            if (_currentRawFrame == null || _currentRawFrame.Empty()) return;

            // Each call takes a fresh version number; a render that finds the counter has moved on
            // after an await knows its result is stale.
            int myVersion = ++_renderVersion;

            // 1. Find nearest cached telemetry
            var telemetry = FindNearestTelemetry(timestampSeconds);

            // 2. If no cached telemetry exists (e.g., right after Tag Mode), run LIVE on-the-fly detection
            if (telemetry == null && runLiveAnalysisIfNoHistory && !_isScanning)
            {
                // The clone is analysed rather than _currentRawFrame itself, because the playback
                // tick reads new frames into that same Mat while this call awaits.
                using var frameCopy = _currentRawFrame.Clone();
                var (liveTelemetry, taggedPreview) = await _visionEngine.AnalyzeSingleFrameAsync(
                    frameCopy, null, frameIndex, timestampSeconds, _profile, null, default(OpenCvSharp.Point2d), 999, 1);

                if (myVersion != _renderVersion || _currentRawFrame == null) // Another render started
                {
                    // A stale render still owns the preview Mat it got back, so it disposes it
                    // before leaving.
                    taggedPreview?.Dispose();
                    return;
                }

                telemetry = liveTelemetry;
                if (taggedPreview != null)
                {
                    // The tagged preview is encoded to PNG and decoded into an Avalonia bitmap for
                    // the torso preview panel.
                    ImgTorsoOcrPreview.Source = FrameBitmaps.Decode(BleacherVisionEngine.EncodePng(taggedPreview));
                    taggedPreview.Dispose();
                }
            }

            // 3. Update Diagnostics Console
            if (telemetry != null)
            {
                // The diagnostics panel is updated whether the telemetry came from history or from
                // the live pass.
                UpdateTelemetryDiagnosticsPanel(telemetry);

                // If we have a box and we are paused, update the isolated torso OCR crop preview!
                if (!_isPlaying && !_isScanning && telemetry.TargetBox.HasValue)
                {
                    using var frameCopy = _currentRawFrame.Clone();
                    byte[]? torsoPreview = await _visionEngine.ExtractTorsoBinaryPreviewAsync(frameCopy, telemetry.TargetBox.Value, _profile);
                    
                    // A newer render may have started during the crop extraction, in which case
                    // its preview must not overwrite the newer one.
                    if (myVersion != _renderVersion || _currentRawFrame == null) return; // Another render started

                    if (torsoPreview != null)
                    {
                        ImgTorsoOcrPreview.Source = FrameBitmaps.Decode(torsoPreview);
                    }

                    // Capture a tagged preview snapshot from a high-confidence number match
                    if (_profile.TaggedPreviewJpeg == null && telemetry.OcrConfidence >= 0.65)
                    {
                        var rect = telemetry.TargetBox.Value;
                        // Example: a 100x200 box at (50,40) grows by 8 px on every side to 116x216
                        // at (42,32), then Intersect clips it to the frame so the ROI never
                        // reaches outside the image.
                        rect.Inflate(8, 8);
                        rect = rect.Intersect(new OpenCvSharp.Rect(0, 0, _currentRawFrame.Width, _currentRawFrame.Height));
                        // Slivers left after clipping at a frame edge are skipped rather than
                        // saved as a preview.
                        if (rect.Width > 10 && rect.Height > 10)
                        {
                            // The ROI Mat views the frame's pixels inside the rectangle and is
                            // disposed once the JPEG bytes exist.
                            using var roiSnip = new Mat(_currentRawFrame, rect);
                            _profile.TaggedPreviewJpeg = BleacherVisionEngine.EncodeJpeg(roiSnip, 85);
                        }
                    }
                }
            }

            // 4. Composite HUD only if Show Live Lock Overlay is CHECKED
            if (ChkShowHudOverlay.IsChecked == true && telemetry != null)
            {
                // The HUD is composited on a separate canvas that is disposed after display, so
                // the raw frame stays unmarked for later analysis.
                using var finalCanvas = _visionEngine.RenderDiagnosticHud(_currentRawFrame, telemetry, _profile, true);
                ShowFrame(finalCanvas);
            }
            else
            {
                ShowFrame(_currentRawFrame);
            }
        }
        /// <summary>
        /// Copies a frame into the reused display bitmap; the Image source is only rebound when the
        /// helper hands back a different bitmap instance, and invalidation forces a repaint because
        /// reusing the same instance does not change the source.
        /// </summary>
        private void ShowFrame(Mat frame)
        {
            var writable = FrameBitmaps.ToWriteableBitmap(frame, _frameBitmap);
            if (!ReferenceEquals(writable, _frameBitmap))
            {
                _frameBitmap = writable;
                VideoDisplayImage.Source = writable;
            }
            VideoDisplayImage.InvalidateVisual();
        }
        /// <summary>
        /// Linear search for the telemetry sample closest in time to the timestamp, accepted only
        /// when within 0.45 s. Example: samples at 10.0 and 11.0 with a query of 10.6 return 11.0
        /// (0.4 s off); a query of 10.5 ties at 0.5 s, keeps the earlier 10.0 because only a
        /// strictly smaller gap replaces it, and then returns null.
        /// </summary>
        private FrameTelemetry? FindNearestTelemetry(double timestampSeconds)
        {
            if (_telemetryHistory.Count == 0) return null;
            
            FrameTelemetry? best = null;
            double bestDiff = double.MaxValue;
            
            foreach (var tel in _telemetryHistory)
            {
                double diff = Math.Abs(tel.TimestampSeconds - timestampSeconds);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = tel;
                }
            }
            return bestDiff <= 0.45 ? best : null;
        }
        /// <summary>
        /// One playback step: checks the clip stop time, reads the next frame into
        /// _currentRawFrame, derives the playhead from the capture position, renders, then updates
        /// the clock text and timeline.
        /// </summary>
        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isPlaying || _playbackCapture == null || !_playbackCapture.IsOpened()) return;

            // Stop at clip end if previewing a single play
            if (_activeClipStopSeconds.HasValue && _currentPlayheadSeconds >= _activeClipStopSeconds.Value)
            {
                StopPlayback();
                PlayingClipBanner.IsVisible = false;
                return;
            }

            // The frame Mat is allocated lazily once and then reused by every Read.
            if (_currentRawFrame == null) _currentRawFrame = new Mat();
            // A failed read or empty frame means the end of the video or a read error, and either
            // stops playback.
            if (!_playbackCapture.Read(_currentRawFrame) || _currentRawFrame.Empty())
            {
                StopPlayback();
                return;
            }

            // The playhead comes from the capture's frame position, e.g. frame 300 at 30 fps gives
            // 10.0 s.
            int currentFrame = (int)_playbackCapture.Get(VideoCaptureProperties.PosFrames);
            _currentPlayheadSeconds = currentFrame / _videoFps;

            // Live analysis is off during playback so each tick only looks up cached telemetry.
            RenderCurrentFrameWithHud(currentFrame, _currentPlayheadSeconds, runLiveAnalysisIfNoHistory: false);
            
            TxtCurrentTime.Text = DetectedClip.FormatTime(_currentPlayheadSeconds);
            RedrawTimeline();
        }

        // ========================================================================
        // PLAYBACK TRANSPORT CONTROLS
        // ========================================================================
        private void BtnPlayPause_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_isPlaying)
            {
                StopPlayback();
            }
            else
            {
                // Plain play clears any single-clip stop point and its banner, so playback runs
                // freely.
                _activeClipStopSeconds = null;
                PlayingClipBanner.IsVisible = false;
                
                // Within 0.3 s of the end, play restarts from the beginning instead of stopping
                // again at once.
                if (_currentPlayheadSeconds >= _totalDurationSeconds - 0.3)
                {
                    SeekToTimestamp(0, runLiveSingleFrameAnalysis: false);
                }
                StartPlayback();
            }
        }

        private void StartPlayback()
        {
            // Without an open capture the play state and timer stay untouched.
            if (_playbackCapture == null || !_playbackCapture.IsOpened()) return;
            _isPlaying = true;
            TxtPlayPause.Text = "⏸  Pause";
            _playbackTimer.Start();
        }

        private void StopPlayback()
        {
            _isPlaying = false;
            _playbackTimer.Stop();
            TxtPlayPause.Text = "▶  Play";
        }

        private void BtnStepBack_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            StopPlayback();
            // Stepping pauses first and then seeks 3 s back with live analysis, so the paused
            // frame gets a fresh HUD even without history.
            SeekToTimestamp(_currentPlayheadSeconds - 3.0, runLiveSingleFrameAnalysis: true);
        }

        private void BtnStepForward_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            StopPlayback();
            SeekToTimestamp(_currentPlayheadSeconds + 3.0, runLiveSingleFrameAnalysis: true);
        }

        private void BtnPrevPlay_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_detectedClips.Count == 0) return;
            // Picks the last clip in list order that starts more than 0.5 s before the playhead,
            // wrapping to the final clip. Example: clips starting at 10 and 30 with the playhead
            // at 30.2 pick the clip at 10, since 30 is not below 29.7; the 0.5 s margin keeps a
            // press just after a clip start from replaying that same clip.
            var prev = _detectedClips.LastOrDefault(c => c.StartSeconds < _currentPlayheadSeconds - 0.5) ?? _detectedClips[^1];
            PlaySpecificClip(prev);
        }

        private void BtnNextPlay_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_detectedClips.Count == 0) return;
            // Mirror of the previous-play rule: the first clip starting more than 0.5 s after the
            // playhead, wrapping to the first clip.
            var next = _detectedClips.FirstOrDefault(c => c.StartSeconds > _currentPlayheadSeconds + 0.5) ?? _detectedClips[0];
            PlaySpecificClip(next);
        }

        /// <summary>
        /// Plays one clip from its start and stops at its end through _activeClipStopSeconds, which
        /// the tick handler checks.
        /// </summary>
        private void PlaySpecificClip(DetectedClip clip)
        {
            StopPlayback();
            // The flag stops the selection handler from seeking to the clip's peak while this
            // method seeks to its start; the finally clears it even if setting the selection
            // throws.
            _suppressSelectionSeek = true;
            try
            {
                ClipsListBox.SelectedItem = clip;
            }
            finally
            {
                _suppressSelectionSeek = false;
            }

            SeekToTimestamp(clip.StartSeconds, runLiveSingleFrameAnalysis: false);
            _activeClipStopSeconds = clip.EndSeconds;
            TxtPlayingClipBanner.Text = $"▶ PREVIEWING PLAY #{clip.ClipNumber}: {clip.TriggerSummary} ({clip.DurationFormatted})";
            PlayingClipBanner.IsVisible = true;
            StartPlayback();
        }

        private void BtnPreviewSingleClip_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DetectedClip clip)
            {
                PlaySpecificClip(clip);
            }
        }

        /// <summary>
        /// Selecting a clip while paused jumps to its peak moment with live analysis; during
        /// playback or a programmatic selection nothing moves.
        /// </summary>
        private void ClipsListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionSeek) return;
            if (ClipsListBox.SelectedItem is DetectedClip clip && !_isPlaying)
            {
                SeekToTimestamp(clip.PeakTimestampSeconds, runLiveSingleFrameAnalysis: true);
            }
        }

        private void BtnAddManualClipHere_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            double playheadSec = _currentPlayheadSeconds;
            // Bookmark range is the playhead padded by the profile's pre- and post-roll, clamped
            // to the video. Example: playhead 5 s, pre-roll 8 s, post-roll 6 s in a 60 s video
            // gives 0 s to 11 s.
            double manualStart = Math.Max(0, playheadSec - _profile.PreRollSeconds);
            double manualEnd = Math.Min(_totalDurationSeconds, playheadSec + _profile.PostRollSeconds);

            byte[]? bookmarkThumb = null;
            if (_currentRawFrame != null && !_currentRawFrame.Empty())
            {
                using var resized = new Mat();
                // The thumbnail is resized to a fixed 240x135 whatever the source aspect ratio.
                Cv2.Resize(_currentRawFrame, resized, new OpenCvSharp.Size(240, 135), 0, 0, InterpolationFlags.Linear);
                bookmarkThumb = BleacherVisionEngine.EncodeJpeg(resized, 85);
            }

            var newClip = new DetectedClip
            {
                ClipNumber = _detectedClips.Count + 1,
                Title = $"{_profile.PlayerName} #{_profile.JerseyNumber} — Bookmark",
                SourceVideoPath = _currentVideoPath,
                StartSeconds = manualStart,
                EndSeconds = manualEnd,
                PeakTimestampSeconds = playheadSec,
                PeakConfidence = 1.0,
                HasOcrConfirmation = true,
                TriggerSummary = "Parent bookmark",
                ThumbnailJpeg = bookmarkThumb
            };

            // The bookmark goes in start order, so previous/next play finds it in its place.
            int at = 0;
            while (at < _detectedClips.Count && _detectedClips[at].StartSeconds <= newClip.StartSeconds) at++;
            // The scan stops at the first clip starting later, so a bookmark with the same start
            // as an existing clip goes after it. Example: starts 4, 10, 10, 20 and a new start of
            // 10 insert at index 3.
            _detectedClips.Insert(at, newClip);
            UpdateClipsSummaryBadge();
            RedrawTimeline();
            TxtStatusBar.Text = $"Added bookmarked play ({newClip.TimeRangeFormatted}).";
        }

        // ========================================================================
        // TAG MODE & CLICK-TO-LOCK (SCAN FRAME)
        // ========================================================================
        private void BtnStartTagMode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            StopPlayback(); // Pause playback when launching Tag Mode to prevent sync jumps
            // The same button toggles tag mode on and off, and the banner, label and cross cursor
            // follow the flag.
            _isTagModeActive = !_isTagModeActive;
            TagModeBanner.IsVisible = _isTagModeActive;
            TxtTagModeButton.Text = _isTagModeActive ? "Cancel Tagging" : "Drag Box Around Kid on Video";
            VideoDisplayImage.Cursor = _isTagModeActive ? new Cursor(StandardCursorType.Cross) : Cursor.Default;
        }

        private void VideoDisplayImage_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Tagging needs a frame to map onto, and only a left press starts a drag.
            if (_currentRawFrame == null || _currentRawFrame.Empty()) return;
            var p = e.GetCurrentPoint(VideoDisplayImage);
            if (!p.Properties.IsLeftButtonPressed) return;

            // Tagging is refused during a scan, since the scan is streaming its own frames onto
            // the display.
            if (_isScanning)
            {
                TxtStatusBar.Text = "Wait for the scan to finish (or cancel it) before tagging your kid.";
                return;
            }

            StopPlayback(); // Pause while tagging so the selected frame stays put

            _isDraggingTagBox = true;
            // Two start points are kept: the stage position places the on-screen selection
            // rectangle, while the image position is later mapped into video pixels.
            _tagDragStartStagePoint = e.GetPosition(VideoStageContainer);
            _tagDragStartImagePoint = e.GetPosition(VideoDisplayImage);

            Canvas.SetLeft(DragSelectionBox, _tagDragStartStagePoint.X);
            Canvas.SetTop(DragSelectionBox, _tagDragStartStagePoint.Y);
            DragSelectionBox.Width = 1;
            DragSelectionBox.Height = 1;
            DragSelectionBox.IsVisible = true;
            // Capturing the pointer keeps move and release events coming to the image even when
            // the drag leaves it.
            e.Pointer.Capture(VideoDisplayImage);
            e.Handled = true;
        }

        private void VideoDisplayImage_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isDraggingTagBox) return;
            Avalonia.Point currentStage = e.GetPosition(VideoStageContainer);
            
            // Taking the minimum corner and absolute sizes draws the rectangle correctly whichever
            // way the user drags.
            double x = Math.Min(_tagDragStartStagePoint.X, currentStage.X);
            double y = Math.Min(_tagDragStartStagePoint.Y, currentStage.Y);
            double w = Math.Abs(currentStage.X - _tagDragStartStagePoint.X);
            double h = Math.Abs(currentStage.Y - _tagDragStartStagePoint.Y);

            Canvas.SetLeft(DragSelectionBox, x);
            Canvas.SetTop(DragSelectionBox, y);
            DragSelectionBox.Width = w;
            DragSelectionBox.Height = h;
        }

        private void VideoDisplayImage_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isDraggingTagBox) return;
            _isDraggingTagBox = false;
            e.Pointer.Capture(null);
            DragSelectionBox.IsVisible = false;

            Avalonia.Point tagDragEndImagePoint = e.GetPosition(VideoDisplayImage);
            // The drag is converted from display coordinates into a video pixel rectangle using
            // the letterbox geometry.
            OpenCvSharp.Rect videoRect = MapImageBoxToVideoRect(_tagDragStartImagePoint, tagDragEndImagePoint);

            // If selection is extremely small (a single click in parent workflow), create an intelligent chest-level bounding box around the click point!
            if (videoRect.Width < 16 || videoRect.Height < 24)
            {
                var clickPixel = MapImagePointToVideoPixel(tagDragEndImagePoint);
                if (clickPixel != null && _currentRawFrame != null)
                {
                    int autoW = Math.Max(36, _currentRawFrame.Width / 18);   // ~5.5% of frame width
                    int autoH = Math.Max(78, _currentRawFrame.Height / 6);   // ~17% of frame height
                    videoRect = new OpenCvSharp.Rect(clickPixel.Value.X - autoW / 2, clickPixel.Value.Y - autoH / 2, autoW, autoH);
                }
            }

            // The lock needs at least 14x20 pixels; if mapping failed, the empty rectangle and
            // null click point fall through here and nothing changes.
            if (_currentRawFrame != null && videoRect.Width >= 14 && videoRect.Height >= 20)
            {
                _visionEngine.ExtractPlayerAppearanceFromTag(_currentRawFrame, videoRect, _currentPlayheadSeconds, _profile);
                
                TxtTagStatusTitle.Text = $"Visual + Color Lock (#{_profile.JerseyNumber})";
                TxtTagStatusDetail.Text = $"Locked at {DetectedClip.FormatTime(_currentPlayheadSeconds)} ({videoRect.Width}x{videoRect.Height}px athlete profile).";
                
                _isTagModeActive = false;
                TagModeBanner.IsVisible = false;
                TxtTagModeButton.Text = "Re-Tag Kid on Video Frame";
                VideoDisplayImage.Cursor = Cursor.Default;

                // Frame index is derived from seconds times fps, e.g. 12.5 s at 30 fps gives frame
                // 375.
                int frameIndex = (int)(_currentPlayheadSeconds * _videoFps);
                // Re-rendering with live analysis shows the new lock on the paused frame straight
                // away.
                RenderCurrentFrameWithHud(frameIndex, _currentPlayheadSeconds, runLiveAnalysisIfNoHistory: true);
                TxtStatusBar.Text = $"Locked onto {_profile.PlayerName} #{_profile.JerseyNumber}'s jersey color and look. Click SCAN GAME to find all plays.";
            }
        }

        /// <summary>
        /// Computes the uniform fit of the frame inside the image control: one scale for both axes
        /// and the centring offsets of the letterbox bars. Example: an 800x600 control and a
        /// 1920x1080 frame give scale min(0.417,0.556)=0.417, a drawn size of 800x450 and offsets
        /// (0,75). Returns null before a frame exists or before the control has been laid out.
        /// </summary>
        private (double Scale, double OffsetX, double OffsetY)? DisplayedFrameGeometry()
        {
            if (_currentRawFrame == null || _currentRawFrame.Empty()) return null;
            double imgW = VideoDisplayImage.Bounds.Width;
            double imgH = VideoDisplayImage.Bounds.Height;
            if (imgW <= 1 || imgH <= 1) return null;

            double scale = Math.Min(imgW / _currentRawFrame.Width, imgH / _currentRawFrame.Height);
            double offsetX = (imgW - (_currentRawFrame.Width * scale)) / 2.0;
            double offsetY = (imgH - (_currentRawFrame.Height * scale)) / 2.0;
            return (scale, offsetX, offsetY);
        }

        private OpenCvSharp.Point? MapImagePointToVideoPixel(Avalonia.Point p)
        {
            var geo = DisplayedFrameGeometry();
            if (geo == null || _currentRawFrame == null) return null;

            // Inverts the fit, then clamps so points in the letterbox bars map to the nearest edge
            // pixel. Example: with the geometry above, y=50 gives (50-75)/0.417 = -60, clamped to
            // row 0.
            int px = (int)((p.X - geo.Value.OffsetX) / geo.Value.Scale);
            int py = (int)((p.Y - geo.Value.OffsetY) / geo.Value.Scale);
            px = Math.Clamp(px, 0, _currentRawFrame.Width - 1);
            py = Math.Clamp(py, 0, _currentRawFrame.Height - 1);
            return new OpenCvSharp.Point(px, py);
        }

        private OpenCvSharp.Rect MapImageBoxToVideoRect(Avalonia.Point p1, Avalonia.Point p2)
        {
            var pt1 = MapImagePointToVideoPixel(p1);
            var pt2 = MapImagePointToVideoPixel(p2);
            // An empty rectangle has zero size, so the release handler treats it like a click.
            if (pt1 == null || pt2 == null) return new OpenCvSharp.Rect();

            int l = Math.Min(pt1.Value.X, pt2.Value.X);
            int t = Math.Min(pt1.Value.Y, pt2.Value.Y);
            int w = Math.Abs(pt2.Value.X - pt1.Value.X);
            int h = Math.Abs(pt2.Value.Y - pt1.Value.Y);
            return new OpenCvSharp.Rect(l, t, w, h);
        }

        // ========================================================================
        // KIT & JERSEY COLOR PRESETS
        // ========================================================================
        private void SetJerseyColorPreset(OpenCvSharp.Scalar bgr, string kitName)
        {
            // A small uniform BGR Mat is converted to HSV and averaged, which yields the HSV of
            // that one colour in OpenCV's 8-bit ranges (hue 0-179, saturation and value 0-255).
            using var tempBgrMat = new Mat(4, 4, MatType.CV_8UC3, bgr);
            using var tempHsvMat = new Mat();
            Cv2.CvtColor(tempBgrMat, tempHsvMat, ColorConversionCodes.BGR2HSV);

            // Both colour spaces are stored and HasColorLock is set, so a swatch stands in for a
            // drawn tag.
            _profile.JerseyColorBgr = bgr;
            _profile.JerseyColorHsv = Cv2.Mean(tempHsvMat);
            _profile.HasColorLock = true;

            TxtTagStatusTitle.Text = $"{kitName} + #{_profile.JerseyNumber} OCR";
            int frameIndex = (int)(_currentPlayheadSeconds * _videoFps);
            // Re-rendering with live analysis shows the effect of the new kit colour on the
            // current frame.
            RenderCurrentFrameWithHud(frameIndex, _currentPlayheadSeconds, runLiveAnalysisIfNoHistory: true);
        }

        /// <summary>
        /// Each swatch passes a fixed colour in B, G, R order with a display name for the status
        /// title.
        /// </summary>
        private void SwatchBlue_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(210, 95, 25), "Royal Blue Kit");
        private void SwatchRed_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(45, 45, 205), "Crimson Red Kit");
        private void SwatchGreen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(74, 163, 22), "Emerald Green Kit");
        private void SwatchGold_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(15, 185, 238), "Gold / Yellow Kit");
        private void SwatchWhite_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(240, 242, 245), "White Home Kit");
        private void SwatchBlack_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetJerseyColorPreset(new OpenCvSharp.Scalar(35, 38, 42), "Black / Dark Kit");

        // ========================================================================
        // FULL VIDEO SCAN
        // ========================================================================
        private async void BtnScanVideo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The scan button doubles as cancel: while a scan runs, a click only signals the
            // token.
            if (_isScanning)
            {
                _scanCts?.Cancel();
                return;
            }
            await RunFullVideoScanAsync();
        }

        private async Task RunFullVideoScanAsync()
        {
            if (string.IsNullOrEmpty(_currentVideoPath) || !File.Exists(_currentVideoPath)) return;

            StopPlayback();
            _isScanning = true;
            _scanCts = new CancellationTokenSource();

            TxtScanButtonLabel.Text = "⏹  CANCEL SCAN";
            ScanProgressPanel.IsVisible = true;
            ScanProgressBar.Value = 0;

            // Progress<T> is created on the UI thread, so each report is delivered back on it and
            // may touch controls directly.
            var progress = new Progress<ScanProgressReport>(report =>
            {
                ScanProgressBar.Value = report.ProgressPercent;
                // The remaining time is shown as m:ss only when more than one second is left.
                string etaStr = report.EtaSeconds > 1 ? $" • ~{TimeSpan.FromSeconds(report.EtaSeconds):m\\:ss} left" : "";
                TxtScanProgressDetail.Text = $"Analyzing {DetectedClip.FormatTime(report.CurrentTimeSeconds)} ({report.ProgressPercent:0}%){etaStr}";
                TxtScanFps.Text = $"{report.ProcessingFps:0} FPS";
                
                // LIVE UPDATE: Stream the scan's AI-annotated frames directly onto the main video display
                if (report.AnnotatedFramePreviewJpeg != null)
                {
                    // Clearing the cached bitmap makes the next ShowFrame see a different instance
                    // and rebind the Image, replacing the decoded scan preview with normal frames
                    // again.
                    _frameBitmap = null; // Force bitmap re-allocation for scan stream
                    VideoDisplayImage.Source = FrameBitmaps.Decode(report.AnnotatedFramePreviewJpeg);
                }
                
                // Update Torso OCR binary crop preview panel in real-time!
                if (report.TorsoOcrCropPreviewPng != null)
                {
                    ImgTorsoOcrPreview.Source = FrameBitmaps.Decode(report.TorsoOcrCropPreviewPng);
                }

                if (report.LatestTelemetry != null)
                {
                    UpdateTelemetryDiagnosticsPanel(report.LatestTelemetry);
                }
            });

            // Path and token are captured up front so the result can be checked against whatever
            // video is loaded when the scan finishes.
            string scanPath = _currentVideoPath;
            var scanToken = _scanCts.Token;

            try
            {
                TxtStatusBar.Text = $"Scanning {Path.GetFileName(scanPath)} for {_profile.PlayerName} #{_profile.JerseyNumber}...";
                var results = await _visionEngine.ScanVideoAsync(scanPath, _profile, progress, scanToken);
                
                // A cancel arriving just as the scan returns still ends in the canceled branch
                // instead of applying results.
                scanToken.ThrowIfCancellationRequested();
                // If another video was opened during the scan, its results are dropped; the
                // finally block still resets the scan UI.
                if (!string.Equals(scanPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase)) return;

                _telemetryHistory = results;
                // The scanning flag is cleared before rebuilding and seeking so code that checks
                // it sees the scan as finished; the finally clears it again for the error and
                // cancel paths.
                _isScanning = false;
                
                RebuildClipsAndTimelineFromTelemetry();
                if (_detectedClips.Count > 0)
                {
                    // After a successful scan the view jumps to the first clip's peak without a
                    // live analysis, since history now covers it.
                    SeekToTimestamp(_detectedClips[0].PeakTimestampSeconds, false);
                    TxtStatusBar.Text = $"Scan complete! Found {_detectedClips.Count} plays for {_profile.PlayerName} #{_profile.JerseyNumber}. Click any play on the right to preview.";
                }
                else
                {
                    TxtStatusBar.Text = "Scan complete. Try lowering Detection Sensitivity, or drag a box around your kid on a clear frame.";
                }
            }
            catch (OperationCanceledException)
            {
                TxtStatusBar.Text = "Scan canceled.";
            }
            catch (Exception ex)
            {
                TxtStatusBar.Text = "Scan error: " + ex.Message;
            }
            finally
            {
                _isScanning = false;
                TxtScanButtonLabel.Text = "▶  SCAN GAME FOR #" + _profile.JerseyNumber + " PLAYS";
                ScanProgressPanel.IsVisible = false;
            }
        }

        /// <summary>
        /// Rebuilds the clip list from the telemetry history through the vision engine, replacing
        /// every entry, bookmarks included. With empty history it returns and leaves the current
        /// clips as they are.
        /// </summary>
        private void RebuildClipsAndTimelineFromTelemetry()
        {
            if (_telemetryHistory.Count == 0) return;
            var generated = _visionEngine.BuildClipsFromTelemetry(_currentVideoPath!, _telemetryHistory, _profile, _totalDurationSeconds);
            // The same collection object is cleared and refilled in place rather than replaced.
            _detectedClips.Clear();
            foreach (var c in generated) _detectedClips.Add(c);
            UpdateClipsSummaryBadge();
            RedrawTimeline();
        }

        // ========================================================================
        // CLIPS UI HELPERS
        // ========================================================================
        private void ClipExportCheck_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Defer badge update to next UI tick so `IsSelectedForExport` property is fully bound and saved!
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateClipsSummaryBadge, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void UpdateClipsSummaryBadge()
        {
            // The count covers all clips, while the seconds total only those marked for export.
            double plays = _detectedClips.Where(c => c.IsSelectedForExport).Sum(c => c.DurationSeconds);
            TxtClipsSummaryBadge.Text = $"{_detectedClips.Count} Plays • {plays:0.0}s";
            EmptyClipsPlaceholder.IsVisible = _detectedClips.Count == 0;
        }

        private void UpdateTelemetryDiagnosticsPanel(FrameTelemetry t)
        {
            BarOcrScore.Value = t.OcrConfidence;
            // The colour bar shows whichever is stronger, the colour match or the trajectory
            // match.
            BarColorScore.Value = Math.Max(t.ColorConfidence, t.TrajectoryConfidence);
            BarActionScore.Value = t.ActionIntensity;
            // Example: a combined confidence of 0.734 shows as 73%.
            TxtCombinedScorePct.Text = $"{Math.Round(t.CombinedConfidence * 100):0}%";
            TxtFrameReasonBadge.Text = string.IsNullOrEmpty(t.PrimaryReason) ? "Scanning field" : t.PrimaryReason;
        }

        private void TuningSlider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Stopping and starting the debounce timer restarts its countdown, so a run of slider
            // changes is handled once after it settles.
            _tuningDebounce.Stop();
            _tuningDebounce.Start();
        }

        private void ChkPrioritizeAction_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The action checkbox only schedules a rebuild when history exists and no scan is
            // running; the sliders schedule one whenever the window is loaded.
            if (!IsLoaded || _telemetryHistory.Count == 0 || _isScanning) return;
            _tuningDebounce.Stop();
            _tuningDebounce.Start();
        }

        private void ChkShowHudOverlay_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            int frameIndex = (int)(_currentPlayheadSeconds * _videoFps);
            RenderCurrentFrameWithHud(frameIndex, _currentPlayheadSeconds, runLiveAnalysisIfNoHistory: false);
        }

        private void UpdateTuningLabels()
        {
            int sensitivityPct = (int)Math.Round(_profile.SensitivityThreshold * 100);
            // Example: 0.44 rounds to 44 and reads Catch Everything, 0.65 stays Balanced, and 0.66
            // reads Strict Number Match.
            string tag = sensitivityPct < 45 ? "Catch Everything" : sensitivityPct > 65 ? "Strict Number Match" : "Balanced";
            TxtSensitivityValue.Text = $"{sensitivityPct}% ({tag})";
            TxtPaddingValue.Text = $"-{_profile.PreRollSeconds:0.0}s / +{_profile.PostRollSeconds:0.0}s";
            // The scan label is left alone mid-scan, when it reads as the cancel button.
            if (!_isScanning)
            {
                TxtScanButtonLabel.Text = "▶  SCAN GAME FOR #" + _profile.JerseyNumber + " PLAYS";
            }
        }

        /// <summary>
        /// Pushes duration, playhead, threshold and the history reference into the timeline control
        /// and asks it to repaint.
        /// </summary>
        private void RedrawTimeline()
        {
            Timeline.DurationSeconds = _totalDurationSeconds;
            Timeline.PlayheadSeconds = _currentPlayheadSeconds;
            Timeline.Threshold = _profile.SensitivityThreshold;
            Timeline.Telemetry = _telemetryHistory;
            Timeline.InvalidateVisual();
        }

        private void Timeline_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            PointerPoint p = e.GetCurrentPoint(Timeline);
            if (!p.Properties.IsLeftButtonPressed) return;
            // Pressing the timeline pauses, hides the clip banner and captures the pointer, so
            // later pointer events go to the timeline while scrubbing.
            StopPlayback();
            PlayingClipBanner.IsVisible = false;
            _isScrubbingTimeline = true;
            e.Pointer.Capture(Timeline);
            
            // The click's x position is converted to a time and seeked with live analysis, so the
            // paused frame gets a HUD.
            double targetTime = Timeline.TimeAt(e.GetPosition(Timeline).X);
            SeekToTimestamp(targetTime, runLiveSingleFrameAnalysis: true);
        }
    }
}
