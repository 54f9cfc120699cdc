using ClipMyKid.Models;
using OpenCvSharp;
using System.Globalization;

namespace ClipMyKid.Services;

/// <summary>
/// Render the Reel Studio's chosen plays into ONE auto-cut highlight reel without
/// exporting individual clips first.
///
/// Pipeline (per play): re-read frames from the source video → smooth virtual-camera
/// crop/zoom that follows the tracked kid inside the chosen output frame (9:16 / 1:1 / 16:9)
/// → optional kid spotlight (label bubble + ring) → second render of the same
/// window as a slow-motion replay → optional title / karaoke caption / end card → join with
/// a hard cut or short fades → encode one H.264 MP4 (+ music bed). Cropping, spotlight and
/// replay are all in-memory OpenCV operations; the final encode uses
/// <see cref="VideoClipExporter"/> when ffmpeg is available, otherwise
/// <see cref="MacEncoder"/>, with an AVI fallback.
/// </summary>
public static class ReelComposer
{
    private const double OutFps = 30.0;
    private const double TitleSeconds = 2.4;
    private const double EndSeconds = 1.8;
    private const double FreezeSeconds = 0.7;       // spotlight hold when the kid is found
    private const double SpotlightFadeSeconds = 0.7;
    private const double CaptionSeconds = 2.0;      // how long the karaoke card stays up
    private const double ReplayHalfWindow = 1.0;    // seconds around the peak in the replay
    private const double ReplaySpeed = 0.45d;       // slow-motion factor → 2.2x duration

    /// <summary>Output resolution per format.</summary>
    public static (int Width, int Height) GetOutputSize(ReelFormat format) => format switch
    {
        ReelFormat.Vertical916 => (720, 1280),
        ReelFormat.Square11 => (960, 960),
        _ => (1280, 720),
    };

    /// <summary>
    /// Render the reel to <paramref name="outputPath"/> (.mp4). Returns the final path
    /// (may differ in extension when the AVI fallback is used). Throws on encode failure.
    /// </summary>
    public static async Task<string> RenderAsync(
        IReadOnlyList<ReelClip> clips,
        ReelOptions options,
        ReelOverlays overlays,
        string outputPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (clips.Count == 0)
            throw new InvalidOperationException("No plays to put in the reel.");

        // Assumes outputPath has a directory part. A bare file name gives null here.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var tempDir = Path.Combine(Path.GetTempPath(),
            "ClipMyKid_Render_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tempDir);
        try
        {
            var raw = await Task.Run(
                () => RenderFrames(clips, options, overlays, tempDir, progress, cancellationToken),
                cancellationToken);
            // Checked after the background render so a cancel that arrives late does not start the
            // encode.
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report("Finishing video file...");
            return await FinalizeOutputAsync(raw, outputPath, options.MusicPath);
        }
        finally
        {
            // Cleanup failures are ignored so they cannot hide the render result or exception.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    // ---------------------------------------------------------------- render core --

    private static string RenderFrames(
        IReadOnlyList<ReelClip> clips, ReelOptions o, ReelOverlays ov,
        string tempDir, IProgress<string>? progress, CancellationToken ct)
    {
        var size = new Size(ov.Width, ov.Height);
        using var writer = OpenWriter(tempDir, OutFps, size, out var rawPath);

        // estimate total timeline frames for an accurate progress bar
        double estSeconds = o.TitleCard ? TitleSeconds + EndSeconds : 0;
        foreach (var clip in clips)
        {
            // Each play counts at least 0.5 s, so zero-length or reversed plays still move the
            // estimate.
            estSeconds += Math.Max(0.5, clip.EndSeconds - clip.StartSeconds);
            if (o.KidSpotlight) estSeconds += SpotlightFadeSeconds;
            if (o.SlowMoReplay)
                estSeconds += 2 * ReplayHalfWindow / ReplaySpeed;
        }
        // The estimate is at least 1 frame so the percentage division never divides by zero.
        int totalFrames = Math.Max(1, (int)(estSeconds * OutFps));
        int written = 0, lastPct = -1;

        using var ctx = new RenderContext
        {
            Writer = writer,
            OutSize = size,
            Options = o,
            Overlays = ov,
            OnFrames = n =>
            {
                written += n;
                // The cap at 99 keeps 100% back until the encode finishes. An underestimate just
                // saturates instead of going past 100.
                int pct = Math.Min(99, written * 100 / totalFrames);
                if (pct != lastPct)
                {
                    lastPct = pct;
                    progress?.Report($"Rendering highlight reel... {pct}%");
                }
            },
            Token = ct,
        };

        // Title card re-uses the first play's soft background for visual continuity.
        using Mat? cardBg = o.TitleCard ? BuildCardBackground(ctx, clips[0]) : null;
        if (o.TitleCard && ov.TitleCard is not null && cardBg is not null)
            RenderCard(ctx, cardBg, ov.TitleCard, TitleSeconds);

        for (int i = 0; i < clips.Count; i++)
        {
            var clip = clips[i];
            var cap = ctx.GetCapture(clip.SourcePath);
            var track = clip.Track.OrderBy(p => p.T).ToList();
            var caption = i < ov.Captions.Count ? ov.Captions[i] : null;

            // normal-speed segment (+ karaoke caption burn-in)
            RenderSegment(ctx, cap, track,
                segStart: clip.StartSeconds, segEnd: clip.EndSeconds,
                speed: 1.0, spotlight: o.KidSpotlight,
                badge: null, caption: caption, zoom: 1.0);

            // slow-motion replay around the peak beat
            if (o.SlowMoReplay)
            {
                // The replay window is ±1 s around the peak, clamped to the play's start. The end
                // is clamped the same way below.
                double rs = Math.Max(clip.StartSeconds, clip.PeakSeconds - ReplayHalfWindow);
                // make sure the replay also CONTAINS the peak beat, not just starts near it
                if (track.Count > 0)
                    rs = Math.Max(rs, Math.Min(clip.PeakSeconds - 0.4, track[0].T - 0.3));
                double re = Math.Min(clip.EndSeconds, clip.PeakSeconds + ReplayHalfWindow);
                // Windows shorter than 0.6 s of source are skipped as too short to read as a
                // replay.
                if (re - rs >= 0.6)
                {
                    RenderSegment(ctx, cap, track,
                        segStart: rs, segEnd: re,
                        speed: ReplaySpeed, spotlight: false,
                        badge: ov.ReplayBadge, caption: null, zoom: 0.8);
                }
            }
        }

        if (o.TitleCard && ov.EndCard is not null && cardBg is not null)
            RenderCard(ctx, cardBg, ov.EndCard, EndSeconds);

        return rawPath;
    }

    /// <summary>
    /// Soft full-frame background for the title/end cards: the first selected play's
    /// kid-centred frame, blurred and dimmed, so cards match the reel's look instead of
    /// being plain black. Falls back to black if the frame can't be read.
    /// </summary>
    private static Mat BuildCardBackground(RenderContext ctx, ReelClip clip)
    {
        try
        {
            var cap = ctx.GetCapture(clip.SourcePath);
            double fps = SafeFps(cap);
            // Seeks by frame index at the peak. A bad fps value falls back to 30.
            cap.Set(VideoCaptureProperties.PosFrames, (int)(clip.PeakSeconds * fps));
            using var frame = new Mat();
            if (!cap.Read(frame) || frame.Empty())
                return BlackFrame(ctx.OutSize);

            var follower = new CameraFollower(ctx.Options.Format, frame.Width, frame.Height, 1.0);
            var track = clip.Track.OrderBy(p => p.T).ToList();
            var kid = KidAt(track, clip.PeakSeconds);
            var roi = follower.Next(kid is null ? null : new Point2d(kid.CenterX, kid.CenterY));
            using var cropped = new Mat(frame, roi);

            var bg = new Mat();
            Cv2.Resize(cropped, bg, ctx.OutSize);
            Cv2.GaussianBlur(bg, bg, new Size(0, 0), 18);
            // Scaling by 0.38 keeps 38% of the brightness.
            bg.ConvertTo(bg, bg.Type(), 0.38, 0); // dim ~62% so text pops
            return bg;
        }
        catch
        {
            return BlackFrame(ctx.OutSize);
        }
    }

    private static Mat BlackFrame(Size size) => new(size, MatType.CV_8UC3, Scalar.Black);

    /// <summary>Static card: overlay fades in, holds, and the whole card fades in/out.</summary>
    private static void RenderCard(RenderContext ctx, Mat background, Mat overlay, double seconds)
    {
        int n = (int)(seconds * OutFps);
        // 9 frames at 30 fps is 0.3 s for both the fade-in and the fade-out.
        int fadeFrames = ctx.Options.SmoothFades ? 9 : 0; // ~0.3 s
        using var frame = new Mat();
        for (int k = 0; k < n; k++)
        {
            background.CopyTo(frame);
            // overlay fades in over the first ~0.33 s
            double opacity = Math.Clamp(k / 10.0, 0, 1);
            BlendOverlay(frame, overlay, 0, 0, opacity);
            ApplyFade(frame, k, n, fadeFrames);
            ctx.Write(frame);
        }
    }

    private static void RenderSegment(
        RenderContext ctx, VideoCapture cap, List<TrackPoint> track,
        double segStart, double segEnd, double speed, bool spotlight,
        Mat? badge, Mat? caption, double zoom)
    {
        var o = ctx.Options;
        var ov = ctx.Overlays;
        double fps = SafeFps(cap);
        int srcW = cap.FrameWidth, srcH = cap.FrameHeight;
        if (srcW <= 0 || srcH <= 0) return;

        // Seek to the segment; we then advance frame-by-frame and map output → source time,
        // which gives smooth nearest-frame slow motion without relying on container PTS.
        int startFrame = Math.Max(0, (int)Math.Floor(segStart * fps));
        cap.Set(VideoCaptureProperties.PosFrames, startFrame);
        // The index starts one before the seek target, so the first pass of the loop reads exactly
        // the seeked frame.
        int currentIndex = startFrame - 1;

        using var decoded = new Mat();
        using var frame = new Mat();
        var follower = new CameraFollower(o.Format, srcW, srcH, zoom);
        int outCount = Math.Max(1, (int)Math.Round((segEnd - segStart) / speed * OutFps));
        int fadeFrames = o.SmoothFades ? 7 : 0; // ~0.23 s

        bool havePixels = false;
        // 0.7 s at 30 fps is 21 frames of freeze with the full spotlight.
        int spotlightTail = (int)(FreezeSeconds * OutFps);
        bool waitingForKid = spotlight && track.Count > 0;
        int lastSpotlightOut = -1;

        for (int ko = 0; ko < outCount; ko++)
        {
            // Output time maps to source time through speed. At 0.45, each output frame advances
            // 0.015 s of source, so about two output frames repeat each 30 fps source frame.
            double targetT = segStart + ko / OutFps * speed;
            int targetIndex = (int)Math.Floor(targetT * fps);
            // This only decodes forward. A target index that repeats keeps the previous decoded
            // frame, which gives nearest-frame slow motion without any seeking inside the loop.
            while (currentIndex < targetIndex)
            {
                if (!cap.Read(decoded) || decoded.Empty()) break;
                currentIndex++;
                havePixels = true;
            }
            // If the first read fails there are no pixels to show, so the segment ends early
            // instead of writing empty frames. The progress estimate then simply stops short.
            if (!havePixels) break;

            // The camera may use a sample up to 1 s away so it keeps gliding. The spotlight below
            // takes a gap of 0, so it is drawn only with interpolated or exact-time positions and
            // never on a stale box.
            var kidT = KidAt(track, targetT, maxNearestGap: 1.0);
            OpenCvSharp.Rect roi = follower.Next(kidT is null ? null : new Point2d(kidT.CenterX, kidT.CenterY));
            ComposeFrame(decoded, roi, ctx.OutSize, frame);

            var kidSrc = KidAt(track, targetT, maxNearestGap: 0);
            Rect2d? kidViz = kidSrc is null ? null : MapToOutput(kidSrc, roi, ctx.OutSize);

            // Freeze-and-spotlight: the first time the kid is found (within the first 3 s),
            // hold that frame with the full name-and-ring spotlight, then let it fade out.
            if (waitingForKid && kidViz is not null)
            {
                waitingForKid = false;
                double beat = ko / OutFps;
                // The freeze only triggers if the kid shows up within the first 3 s of output.
                // Either way, waitingForKid was already cleared, so this is tried only once per
                // segment.
                if (beat <= 3.0)
                {
                    lastSpotlightOut = ko;
                    using var faded = new Mat();
                    for (int k = 0; k < spotlightTail; k++)
                    {
                        frame.CopyTo(faded);
                        DrawSpotlight(faded, kidViz.Value, 1.0, ov.KidLabel, ov.AccentBgr, k / OutFps);
                        if (caption is not null && beat < CaptionSeconds)
                            BlendOverlay(faded, caption, 24, 24, 1.0);
                        // A fade-in is applied only when the freeze is the very first output
                        // frame. int.MaxValue turns off the fade-out ramp for the freeze.
                        if (ko == 0) ApplyFade(faded, k, int.MaxValue, fadeFrames);
                        ctx.Write(faded); // counts toward duration
                    }
                }
            }

            // after the freeze, fade the spotlight out over SpotlightFadeSeconds
            if (lastSpotlightOut >= 0 && kidViz is not null)
            {
                double sinceOut = (ko - lastSpotlightOut) / OutFps;
                if (sinceOut < SpotlightFadeSeconds)
                {
                    double strength = 1.0 - sinceOut / SpotlightFadeSeconds;
                    // The pulse phase carries on from where the freeze's pulse ended, so the ring
                    // does not jump when the hold ends.
                    DrawSpotlight(frame, kidViz.Value, strength, ov.KidLabel, ov.AccentBgr, (spotlightTail + ko - lastSpotlightOut) / OutFps);
                }
            }

            if (caption is not null && (ko / OutFps) < CaptionSeconds)
            {
                // The caption holds full opacity, then fades out over its last 0.4 s. Example: at
                // 1.8 s, (2.0 - 1.8) / 0.4 = 0.5.
                double a = Math.Clamp((CaptionSeconds - ko / OutFps) / 0.4, 0, 1);
                BlendOverlay(frame, caption, 24, 24, a);
            }
            if (badge is not null)
            {
                BlendOverlay(frame, badge, 24, 24, 1.0);
            }

            // the freeze at frame 0 already faded in; skip the fade-in but keep the fade-out
            int fadeShift = lastSpotlightOut == 0 ? fadeFrames : 0;
            ApplyFade(frame, ko + fadeShift, outCount + fadeShift, fadeFrames);
            ctx.Write(frame);
        }
    }

    // ------------------------------------------------------------- frame composition --

    /// <summary>
    /// Crop the tracked source window and scale it into the output canvas. Because the ROI
    /// and output have matched aspect ratios (see <see cref="CameraFollower"/>), the picture
    /// is never stretched.
    /// </summary>
    private static void ComposeFrame(Mat src, OpenCvSharp.Rect crop, Size outSize, Mat dst)
    {
        // The crop is clipped to the frame first, so a Mat built on an out-of-bounds ROI cannot
        // throw.
        crop = crop.Intersect(new OpenCvSharp.Rect(0, 0, src.Width, src.Height));
        if (crop.Width < 2 || crop.Height < 2)
        {
            Cv2.Resize(src, dst, outSize); // defensive fallback; never expected at runtime
            return;
        }
        using var cropped = new Mat(src, crop);
        Cv2.Resize(cropped, dst, outSize);
    }

    private static Rect2d MapToOutput(TrackPoint kid, OpenCvSharp.Rect crop, Size outSize)
    {
        double sx = (double)outSize.Width / crop.Width;
        double sy = (double)outSize.Height / crop.Height;
        return new Rect2d(
            (kid.X - crop.X) * sx,
            (kid.Y - crop.Y) * sy,
            kid.W * sx,
            kid.H * sy);
    }

    /// <summary>
    /// Kid spotlight: dim everything except a soft circle around the kid, plus a pulsing
    /// ring, a pointer arrow and the name label bubble above the kid.
    /// <paramref name="strength"/> 0..1 fades it out.
    /// </summary>
    private static void DrawSpotlight(
        Mat frame, Rect2d kid, double strength, Mat label, Scalar accent, double pulse)
    {
        if (strength <= 0.01) return;
        var center = new Point((int)(kid.X + kid.Width / 2), (int)(kid.Y + kid.Height / 2));
        // The radius is about 58% of the box's longer side plus 12 px. Example: a 100×200 box
        // gives 128, kept between 28 px and a quarter of the shorter frame side.
        int radius = (int)(Math.Max(kid.Width, kid.Height) * 0.58 + 12);
        radius = Math.Clamp(radius, 28, Math.Min(frame.Width, frame.Height) / 4);

        // darkened copy of the WHOLE frame (cheap, clean: no mask seam math)
        using var dim = new Mat();
        frame.ConvertTo(dim, frame.Type(), 1.0 - 0.62 * strength, 0);

        // soft circular alpha mask, feathered by a blur
        using var mask = new Mat(frame.Size(), MatType.CV_32FC1, Scalar.All(0));
        Cv2.Circle(mask, center, radius, Scalar.All(1), -1, LineTypes.AntiAlias);
        // Blur sigma grows with the radius, so the feathered edge stays the same in proportion.
        // The floor of 4 keeps small circles soft.
        Cv2.GaussianBlur(mask, mask, new Size(0, 0), Math.Max(4, radius * 0.18));
        using var invMask = new Mat();
        mask.ConvertTo(invMask, MatType.CV_32FC1, -1, 1);

        // out = frame*mask + dim*(1-mask)
        using var blended = new Mat();
        Cv2.BlendLinear(frame, dim, mask, invMask, blended);
        blended.CopyTo(frame);

        // ring around the kid (pulses)
        if (strength > 0.25)
        {
            int ringR = radius + (int)(Math.Sin(pulse * 7.0) * 4);
            var ring = new Scalar(accent.Val0, accent.Val1, accent.Val2);
            Cv2.Circle(frame, center, ringR, ring, Math.Max(3, frame.Width / 220), LineTypes.AntiAlias);
            var arrow = new Scalar(accent.Val0, accent.Val1, accent.Val2);
            int tip = center.Y - radius - 6;
            int arrowBase = Math.Max(14, frame.Width / 45);
            var arrowPts = new[]
            {
                new Point(center.X, tip),
                new Point(center.X - arrowBase * 0.7, tip - arrowBase),
                new Point(center.X + arrowBase * 0.7, tip - arrowBase),
            };
            // The arrow is skipped when its base would go off the top of the frame.
            if (tip - arrowBase > 0)
                Cv2.FillConvexPoly(frame, arrowPts, arrow, LineTypes.AntiAlias);

            // label above the ring: prefer above the arrow, but keep it fully on-canvas
            int lx = center.X - label.Width / 2;
            int ly = tip - arrowBase - label.Height - 4;
            lx = Math.Clamp(lx, 8, Math.Max(8, frame.Width - label.Width - 8));
            // When there is no room above, the label drops below the ring, but never past the
            // bottom margin.
            if (ly < 8) ly = Math.Min(frame.Height - label.Height - 8, center.Y + radius + 10);
            BlendOverlay(frame, label, lx, ly, Math.Clamp(strength * 1.4, 0, 1));
        }
    }

    /// <summary>
    /// Fade-in over the first <paramref name="fadeFrames"/> frames and fade-out over the last:
    /// scale all channels by a 0→1/1→0 ramp (a dip to black). <paramref name="n"/> = clip
    /// length in output frames (<see cref="int.MaxValue"/> for fade-in only).
    /// </summary>
    private static void ApplyFade(Mat frame, int k, int n, int fadeFrames)
    {
        if (fadeFrames <= 0) return;
        double a = 1.0;
        if (k < fadeFrames)
            a = Math.Min(a, (k + 1) / (double)(fadeFrames + 1));
        if (n != int.MaxValue && k >= n - fadeFrames)
            a = Math.Min(a, (n - k) / (double)(fadeFrames + 1));
        // Frames that are nearly unscaled skip the full-frame conversion.
        if (a < 0.999)
            frame.ConvertTo(frame, frame.Type(), a, 0);
    }

    /// <summary>
    /// Alpha-blend a BGRA overlay onto <paramref name="dst"/> at (x,y), clipped to the frame:
    /// dst*(1 - alpha*opacity) + overlay*opacity.
    /// </summary>
    internal static void BlendOverlay(Mat dst, Mat overlayBgra, int x, int y, double opacity)
    {
        if (opacity <= 0.01 || overlayBgra.Empty()) return;
        var ovlRect = new OpenCvSharp.Rect(x, y, overlayBgra.Width, overlayBgra.Height);
        var clip = ovlRect.Intersect(new OpenCvSharp.Rect(0, 0, dst.Width, dst.Height));
        if (clip.Width <= 0 || clip.Height <= 0) return;

        // Source region inside the overlay for the intersection.
        var srcRect = new OpenCvSharp.Rect(clip.X - x, clip.Y - y, clip.Width, clip.Height);
        using var src = new Mat(overlayBgra, srcRect);
        using var roi = new Mat(dst, clip);

        var ch = Cv2.Split(src);
        try
        {
            using var alpha = new Mat();
            // The single conversion gives 1 - alpha × opacity / 255 in float, so there is no
            // separate subtraction pass.
            ch[3].ConvertTo(alpha, MatType.CV_32FC1, -opacity / 255.0, 1.0); // 1 - a*opacity
            using var a3 = new Mat();
            Cv2.Merge(new[] { alpha, alpha, alpha }, a3);
            using var srcBgr = new Mat();
            Cv2.Merge(new[] { ch[0], ch[1], ch[2] }, srcBgr);
            using var srcF = new Mat();
            // Overlay colour is scaled by opacity but not by its own alpha, so it expects colour
            // premultiplied by alpha. Otherwise fully transparent pixels would still add colour.
            srcBgr.ConvertTo(srcF, MatType.CV_32FC3, opacity);
            using var dstF = new Mat();
            roi.ConvertTo(dstF, MatType.CV_32FC3);
            using var keep = new Mat();
            Cv2.Multiply(dstF, a3, keep, 1.0); // keep = dst*(1-a*opacity)
            using var blended = new Mat();
            Cv2.Add(keep, srcF, blended);
            using var back = new Mat();
            // Converting to 8-bit saturates, so sums above 255 clip instead of wrapping.
            blended.ConvertTo(back, MatType.CV_8UC3);
            back.CopyTo(roi);
        }
        finally
        {
            foreach (var c in ch) c.Dispose();
        }
    }

    // --------------------------------------------------------------------- helpers --

    /// <summary>
    /// Kid position at time t: linearly interpolated between the samples around t when
    /// they are at most 1.6 s apart, else the NEAREST sample within
    /// <paramref name="maxNearestGap"/> seconds (null beyond that).
    /// </summary>
    internal static TrackPoint? KidAt(List<TrackPoint> track, double t, double maxNearestGap = 1.0)
    {
        if (track.Count == 0) return null;
        int i = track.FindIndex(p => p.T >= t);
        TrackPoint? next = i >= 0 ? track[i] : null;
        // When no sample is at or after t, i is -1, so prev becomes the last sample and next stays
        // null.
        TrackPoint? prev = i > 0 ? track[i - 1] : i < 0 ? track[^1] : null;

        // Inside a brief detector pause, glide between the known positions instead of
        // holding a stale crop; limited to 1.6 seconds.
        if (prev is not null && next is not null && next.T - prev.T <= 1.6)
        {
            // The span is floored so equal timestamps do not divide by zero.
            double span = Math.Max(1e-6, next.T - prev.T);
            double u = Math.Clamp((t - prev.T) / span, 0d, 1d);
            return new TrackPoint
            {
                T = t,
                X = (int)(prev.X + (next.X - prev.X) * u),
                Y = (int)(prev.Y + (next.Y - prev.Y) * u),
                W = (int)(prev.W + (next.W - prev.W) * u),
                H = (int)(prev.H + (next.H - prev.H) * u),
                Confidence = Math.Min(prev.Confidence, next.Confidence),
            };
        }

        var nearest = prev is null ? next
            : next is null ? prev
            : (Math.Abs(prev.T - t) < Math.Abs(next.T - t) ? prev : next);
        // Beyond the interpolation span, the nearest sample is used only within maxNearestGap,
        // otherwise null. With a gap of 0, only an exact timestamp matches.
        return nearest is not null && Math.Abs(nearest.T - t) <= maxNearestGap ? nearest : null;
    }

    private static double SafeFps(VideoCapture cap)
    {
        double f = cap.Fps;
        // Reported fps values of 1 or less, or 240 or more, are treated as unreliable and replaced
        // with 30. That keeps seeks and time mapping finite.
        return f > 1.0 && f < 240.0 ? f : OutFps;
    }

    /// <summary>
    /// Open a video writer, best codec first: platform H.264 (Media Foundation on Windows,
    /// AVFoundation avc1 on macOS), then mp4v, with an MJPG AVI as last resort.
    /// </summary>
    private static VideoWriter OpenWriter(string dir, double fps, Size size, out string path)
    {
        path = Path.Combine(dir, "reel_raw.mp4");
        VideoCaptureAPIs api;
        int fourcc;
        if (OperatingSystem.IsWindows())
        {
            api = VideoCaptureAPIs.MSMF;
            fourcc = VideoWriter.FourCC('H', '2', '6', '4');
        }
        else if (OperatingSystem.IsMacOS())
        {
            api = VideoCaptureAPIs.AVFOUNDATION;
            fourcc = VideoWriter.FourCC('a', 'v', 'c', '1');
        }
        else
        {
            api = VideoCaptureAPIs.ANY;
            fourcc = 0;
        }

        if (fourcc != 0)
        {
            try
            {
                var hw = new VideoWriter(path, api, fourcc, fps, size, true);
                if (hw.IsOpened()) return hw;
                hw.Dispose();
            }
            catch { }
        }

        try
        {
            var mp4v = new VideoWriter(path, VideoWriter.FourCC('m', 'p', '4', 'v'), fps, size, true);
            if (mp4v.IsOpened()) return mp4v;
            mp4v.Dispose();
        }
        catch { }

        // Last resort: MJPG in AVI. The extension changes so the container matches, and callers
        // get the new path through out.
        path = Path.Combine(dir, "reel_raw.avi");
        var avi = new VideoWriter(path, VideoWriter.FourCC('M', 'J', 'P', 'G'), fps, size, true);
        if (avi.IsOpened()) return avi;
        avi.Dispose();
        throw new InvalidOperationException("Could not create a video writer on this computer.");
    }

    /// <summary>Re-encode the raw frames to a proper H.264 MP4 (+ optional music bed).</summary>
    private static async Task<string> FinalizeOutputAsync(string rawPath, string outputPath, string? musicPath)
    {
        if (!File.Exists(rawPath) || new FileInfo(rawPath).Length == 0)
            throw new InvalidOperationException("Rendering produced no video.");
        if (await Task.Run(() => VideoClipExporter.IsFfmpegAvailable()))
        {
            static string Esc(string? s) => (s ?? "").Replace("\"", "\\\"");

            bool hasMusic = !string.IsNullOrEmpty(musicPath) && File.Exists(musicPath);
            // Invariant culture so the decimal separator is always '.' for ffmpeg's afade.
            double total = ProbeDurationSeconds(rawPath);
            // With music, the audio fade-out starts 2 s before the end. If the duration probe
            // returns 0, it starts at 0.
            string fadeOutSt = Math.Max(0d, total - 2.0).ToString("0.00", CultureInfo.InvariantCulture);
            string args = hasMusic
                ? $"-y -i \"{Esc(rawPath)}\" -stream_loop -1 -i \"{Esc(musicPath)}\" -map 0:v -map 1:a " +
                  $"-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -c:a aac -b:a 160k " +
                  $"-af \"afade=t=in:st=0:d=0.8,afade=t=out:st={fadeOutSt}:d=2\" -shortest -movflags +faststart \"{Esc(outputPath)}\""
                : $"-y -i \"{Esc(rawPath)}\" -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -an -movflags +faststart \"{Esc(outputPath)}\"";
            await VideoClipExporter.RunFfmpegAsync(args);
            // A 0-byte file is an ffmpeg failure the runner didn't throw on; surface it
            // instead of reporting success for an unplayable MP4.
            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                return outputPath;
            throw new InvalidOperationException("Final encode produced no output.");
        }

        // No ffmpeg — fall back to the macOS encoder when present.
        if (MacEncoder.Path is not null)
        {
            bool hasMusic = !string.IsNullOrEmpty(musicPath) && File.Exists(musicPath);
            await MacEncoder.EncodeAsync(rawPath, outputPath,
                hasMusic ? musicPath : null, null);
            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                return outputPath;
            throw new InvalidOperationException("Final encode produced no output.");
        }

        // Last resort: ship the intermediate as AVI (mp4 bytes under .avi would be unplayable).
        var aviPath = Path.GetExtension(rawPath).Equals(".avi", StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(outputPath, ".avi")
            : outputPath;
        File.Copy(rawPath, aviPath, true);
        return aviPath;
    }

    private static double ProbeDurationSeconds(string path)
    {
        // The raw writer emits CFR 30 fps (OutFps), so the length is frames/fps — no
        // ffprobe needed.
        try
        {
            using var cap = new VideoCapture(path, VideoCaptureAPIs.ANY);
            double fps = SafeFps(cap);
            // Returns 0 on failure, which moves the fade-out start to 0 above.
            return cap.FrameCount / fps;
        }
        catch { return 0; }
    }

    private sealed class RenderContext : IDisposable
    {
        public required VideoWriter Writer { get; init; }
        public required Size OutSize { get; init; }
        public required ReelOptions Options { get; init; }
        public required ReelOverlays Overlays { get; init; }
        public required Action<int> OnFrames { get; init; }
        public required CancellationToken Token { get; init; }

        /// <summary>
        /// Paths are matched case-insensitively, so plays from the same file share one capture.
        /// Each segment seeks before reading, so sharing is fine.
        /// </summary>
        public readonly Dictionary<string, VideoCapture> Captures =
            new(StringComparer.OrdinalIgnoreCase);

        private Mat? _stamped;

        public VideoCapture GetCapture(string path)
        {
            if (!Captures.TryGetValue(path, out var cap))
            {
                cap = new VideoCapture(path, VideoCaptureAPIs.ANY);
                // A capture that did not open is disposed and never cached, so a later call tries
                // again.
                if (!cap.IsOpened())
                {
                    cap.Dispose();
                    throw new InvalidOperationException($"Could not open video: {path}");
                }
                Captures[path] = cap;
            }
            return cap;
        }

        public void Write(Mat frame)
        {
            Token.ThrowIfCancellationRequested();
            // Stamp the watermark (when set) onto a scratch copy so the caller's frame
            // stays unmarked.
            var mark = Overlays.Watermark;
            // The watermark is stamped only when the frame is more than 32 px larger on each axis,
            // so a large mark cannot cover or spill off a small frame.
            if (mark is not null && frame.Width > mark.Width + 32 && frame.Height > mark.Height + 32)
            {
                // One scratch Mat is reused for every frame and released in Dispose.
                _stamped ??= new Mat();
                frame.CopyTo(_stamped);
                int margin = Math.Max(12, Math.Min(frame.Width, frame.Height) / 40);
                BlendOverlay(_stamped, mark, frame.Width - mark.Width - margin, frame.Height - mark.Height - margin, 1.0);
                Writer.Write(_stamped);
            }
            else
            {
                Writer.Write(frame);
            }
            OnFrames(1);
        }

        public void Dispose()
        {
            _stamped?.Dispose();
            foreach (var c in Captures.Values) c.Dispose();
            Captures.Clear();
        }
    }

    /// <summary>
    /// Slow-moving virtual camera: crop a window (aspect = output format, width scaled by
    /// zoom) that follows the kid with a dead-zone + ease so the pan reads calm and
    /// "directed" rather than shaky, clamped inside the source frame.
    /// </summary>
    private sealed class CameraFollower
    {
        private readonly int _srcW, _srcH, _cropW, _cropH;
        private double _cx, _cy;
        private bool _init;

        public CameraFollower(ReelFormat format, int srcW, int srcH, double zoom)
        {
            _srcW = srcW;
            _srcH = srcH;
            double aspect = format switch
            {
                ReelFormat.Vertical916 => 9.0 / 16.0,
                ReelFormat.Square11 => 1.0,
                _ => 16.0 / 9.0,
            };
            double cw, ch;
            // When the source is wider than the target aspect, full height is kept and the width
            // is trimmed. Example: 1920×1080 to 9:16 gives 1080 × 0.5625 = 607.5 wide.
            if ((double)srcW / srcH > aspect)
            {
                ch = srcH;
                cw = srcH * aspect;
            }
            else
            {
                cw = srcW;
                ch = srcW / aspect;
            }
            // Zoom below 0.4 would crop too tightly, and above 1.0 the crop would exceed the
            // source. The replay passes 0.8.
            zoom = Math.Clamp(zoom, 0.4, 1.0);
            // Clearing the low bit keeps the crop size even, which some H.264 encoders and chroma
            // layouts need. The minimum of 16 keeps a tiny zoomed crop from collapsing to zero.
            _cropW = Math.Max(16, (int)(cw * zoom) & ~1);
            _cropH = Math.Max(16, (int)(ch * zoom) & ~1);
        }

        public OpenCvSharp.Rect Next(Point2d? target)
        {
            // The first call snaps straight to the kid, or to the frame centre when there is no
            // target, instead of easing in from (0,0).
            if (!_init)
            {
                _cx = target?.X ?? _srcW / 2.0;
                _cy = target?.Y ?? _srcH / 2.0;
                _init = true;
            }
            else if (target is not null)
            {
                _cx = Follow(_cx, target.Value.X, _cropW * 0.07, 0.11);
                _cy = Follow(_cy, target.Value.Y, _cropH * 0.07, 0.08);
            }
            // Clamping after the follow step keeps the crop window fully inside the source. If the
            // crop is as large as the source, both bounds meet and the centre is pinned.
            _cx = Math.Clamp(_cx, _cropW / 2.0, _srcW - _cropW / 2.0);
            _cy = Math.Clamp(_cy, _cropH / 2.0, _srcH - _cropH / 2.0);
            return new OpenCvSharp.Rect((int)(_cx - _cropW / 2.0), (int)(_cy - _cropH / 2.0),
                _cropW, _cropH).Intersect(new OpenCvSharp.Rect(0, 0, _srcW, _srcH));
        }

        private static double Follow(double cur, double target, double deadZone, double ease)
        {
            double d = target - cur;
            if (Math.Abs(d) <= deadZone) return cur;
            // Moves only by the distance beyond the dead zone, times ease. Example: cur 500,
            // target 600, dead zone 50, ease 0.11 gives 500 + 50 × 0.11 = 505.5, so the pan never
            // jumps to the kid.
            return cur + (d - Math.Sign(d) * deadZone) * ease;
        }
    }
}
