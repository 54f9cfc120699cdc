/*
 * Finds one tagged player in a sports video and turns the findings into clips. A manual tag on one
 * frame fills the profile with the torso's mean kit color, a hue-saturation histogram, a template
 * and a preview. ScanVideoAsync then decodes the video at an adaptive stride and downscales wide
 * frames. It passes each sampled frame to AnalyzeSingleFrameAsync, which builds candidate boxes
 * from a jersey-color mask, scores each one on color, OCR, predicted position and local motion,
 * and returns the top-scoring box. The scan loop carries the tracked center, velocity and
 * frames-since-lock from one analyzed frame to the next. BuildClipsFromTelemetry then smooths the
 * per-frame confidences into merged, padded segments with thumbnails, which are cached per path
 * and frame until the next scan clears the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using ClipMyKid.Models;

namespace ClipMyKid.Services;

public sealed class BleacherVisionEngine : IDisposable
{
    /// <summary>
    /// The engine owns this recognizer and disposes it in Dispose. Every candidate box in a frame
    /// and every torso preview goes through its EvaluatePlayerTorsoAsync.
    /// </summary>
    private readonly JerseyOcrRecognizer _ocrRecognizer = new JerseyOcrRecognizer();
    /// <summary>
    /// Holds thumbnail JPEGs keyed by video path (an empty string when the path is null) and source
    /// frame index. Every access locks on the dictionary itself. ScanVideoAsync clears it on entry,
    /// so cached thumbnails only live from one scan until the next.
    /// </summary>
    private readonly Dictionary<(string pathKey, int frame), byte[]> _thumbCache =
        new Dictionary<(string, int), byte[]>();

    /// <summary>
    /// Encodes a BGR image to JPEG bytes in memory at the given quality. The file uses quality 85
    /// for tag previews and thumbnails and 80 for live scan previews.
    /// </summary>
    public static byte[] EncodeJpeg(Mat bgr, int quality = 85)
    {
        Cv2.ImEncode(".jpg", bgr, out var bytes, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, quality) });
        return bytes;
    }

    /// <summary>
    /// PNG is lossless, so the thresholded torso crops reach the caller with their exact black and
    /// white pixels.
    /// </summary>
    public static byte[] EncodePng(Mat img)
    {
        Cv2.ImEncode(".png", img, out var bytes);
        return bytes;
    }

    /// <summary>Capture kit color, grayscale histogram, and a BGR jersey template from the tagged torso ROI.</summary>
    public void ExtractPlayerAppearanceFromTag(Mat frameBgr, Rect taggedBox, double timestampSeconds, PlayerProfile profile)
    {
        // Clips the tagged box to the frame first. If less than 12x16 remains, the method returns
        // and leaves the profile unchanged.
        var fb = new Rect(0, 0, frameBgr.Width, frameBgr.Height);
        taggedBox = taggedBox.Intersect(fb);
        if (taggedBox.Width < 12 || taggedBox.Height < 16) return;

        // Takes the inner torso part of the box: 22% in from the left, 18% down, 56% wide and 38%
        // tall, with a minimum of 6x8. For a 100x200 box at the origin this is (22, 36, 56, 76).
        var torsoRoi = new Rect(
            taggedBox.X + (int)(taggedBox.Width * 0.22),
            taggedBox.Y + (int)(taggedBox.Height * 0.18),
            Math.Max(6, (int)(taggedBox.Width * 0.56)),
            Math.Max(8, (int)(taggedBox.Height * 0.38))).Intersect(fb);

        // A Mat built on a Rect is an OpenCV view into frameBgr, not a copy. The BGR and HSV means
        // of the torso become the kit color that BuildJerseyColorMask later matches against.
        using var torso = new Mat(frameBgr, torsoRoi);
        using var hsv = new Mat();
        Cv2.CvtColor(torso, hsv, ColorConversionCodes.BGR2HSV);
        Scalar bgrMean = Cv2.Mean(torso);
        Scalar hsvMean = Cv2.Mean(hsv);

        // Stores the lock flags and the tag anchor. AnalyzeSingleFrameAsync compares the tag
        // timestamp within 1.2 s, and ScanVideoAsync converts it into the tag frame index.
        profile.JerseyColorBgr = bgrMean;
        profile.JerseyColorHsv = hsvMean;
        profile.HasColorLock = true;
        profile.HasVisualTag = true;
        profile.TaggedBoundingBox = taggedBox;
        profile.TaggedTimestampSeconds = timestampSeconds;

        // The histogram covers the whole tagged box rather than only the torso, so it includes
        // shorts, skin and background as well.
        using var playerRoi = new Mat(frameBgr, taggedBox);
        using var hsvPlayer = new Mat();
        Cv2.CvtColor(playerRoi, hsvPlayer, ColorConversionCodes.BGR2HSV);

        // This Mat is not disposed because the profile keeps it as TaggedHistogram.
        var hist = new Mat();
        // Uses hue in 30 bins over 0-180 (6 units per bin) and saturation in 32 bins over 0-256 (8
        // per bin). CompareHistogramSimilarity uses the same channels, bins and ranges, which
        // CompareHist needs to compare bin for bin.
        int[] channels = { 0, 1 };
        int[] histSize = { 30, 32 };
        var ranges = new[]
        {
            new Rangef(0, 180),
            new Rangef(0, 256)
        };
        Cv2.CalcHist(new[] { hsvPlayer }, channels, null, hist, 2, histSize, ranges);
        // MinMax scaling to 0..1 makes histograms from boxes of different sizes comparable by
        // shape rather than by pixel count.
        Cv2.Normalize(hist, hist, 0, 1, NormTypes.MinMax);
        profile.TaggedHistogram = hist;

        // Cloned so the template owns its pixels instead of pointing into frameBgr.
        profile.TaggedTemplateBgr = playerRoi.Clone();

        // Inflate adds 10 px on every side, so the preview is 20 px wider and taller than the tag
        // before it is clipped to the frame.
        var playerExpanded = taggedBox;
        playerExpanded.Inflate(10, 10);
        playerExpanded = playerExpanded.Intersect(fb);
        using var previewCrop = new Mat(frameBgr, playerExpanded);
        profile.TaggedPreviewJpeg = EncodeJpeg(previewCrop, 85);
    }

    /// <summary>Per-frame scan: OCR + HSV + motion + tracked trajectory and dual confidences.</summary>
    public async Task<(FrameTelemetry Telemetry, Mat? TorsoOcrCropPreview)> AnalyzeSingleFrameAsync(
        Mat frameBgr,
        Mat? prevGray,
        int frameIndex,
        double timestampSeconds,
        PlayerProfile profile,
        Point2d? trackedPosition,
        Point2d trackedVelocity,
        double framesSinceLock,
        double analysisScale = 1.0)
    {
        // The tag box is stored in source pixels and scaled here into analysis pixels. Every box
        // in this method is in frameBgr coordinates, and ScanVideoAsync scales the telemetry back
        // to source coordinates afterwards.
        Rect taggedBox = ScaleRect(profile.TaggedBoundingBox, analysisScale);
        var telemetry = new FrameTelemetry { FrameIndex = frameIndex, TimestampSeconds = timestampSeconds };
        int width = frameBgr.Width;
        int height = frameBgr.Height;

        using var hsv = new Mat();
        Cv2.CvtColor(frameBgr, hsv, ColorConversionCodes.BGR2HSV);

        // Grayscale for motion analysis
        using var gray = new Mat();
        Cv2.CvtColor(frameBgr, gray, ColorConversionCodes.BGR2GRAY);

        // Foreground motion mask (compare current grayscale with previous)
        using var motionMask = new Mat(height, width, MatType.CV_8UC1, Scalar.Black);
        // With no usable previous gray frame, the motion mask stays all black. The binary
        // threshold then turns every pixel whose gray level changed by more than 18 into 255.
        if (prevGray != null && prevGray.Size() == gray.Size())
        {
            Cv2.Absdiff(gray, prevGray, motionMask);
            Cv2.Threshold(motionMask, motionMask, 18, 255, ThresholdTypes.Binary);
        }

        // The jersey mask is used twice: to find contours here and to measure kit density per
        // candidate below.
        using var jerseyMask = BuildJerseyColorMask(hsv, profile.JerseyColorHsv);
        using var fieldMask = BuildFieldMask(hsv);
        // Field gating applies only to soccer and baseball, and only when more than 20% of the
        // frame is grass. For a 1280x720 frame that means more than 184,320 green pixels.
        bool needsFieldGating = profile.Sport == SportType.SoccerPitch || profile.Sport == SportType.BaseballDiamond;
        bool fieldAvailable = needsFieldGating && Cv2.CountNonZero(fieldMask) > (width * height * 0.2);

        // Closing with a 5-wide, 13-tall rectangle joins vertically split pieces of one jersey
        // into a single blob before contours are taken.
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 13));
        using var closedMask = new Mat();
        Cv2.MorphologyEx(jerseyMask, closedMask, MorphTypes.Close, kernel, null, iterations: 1);

        // External retrieval ignores contours nested inside others, so each blob yields at most
        // one box.
        Cv2.FindContours(closedMask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        // Build candidate bounding boxes from contours, with expand ROI for OCR context
        var candidateRects = new List<Rect>();
        foreach (var c in contours)
        {
            var rawBox = Cv2.BoundingRect(c);
            // Rejects blobs that are too small to be a torso and blobs wider than 45% or taller
            // than 75% of the frame.
            if (rawBox.Width < 12 || rawBox.Height < 18) continue;
            if (rawBox.Width > width * 0.45 || rawBox.Height > height * 0.75) continue;

            // Grows the torso blob into a whole-body box and raises its top by 35% of the blob
            // height. For a 20x30 blob at (100,200): padW = max(22,29) = 29, padH = max(44,70) =
            // 70, x = 110 - 14 = 96, y = 200 - 10 = 190.
            int padW = Math.Max(22, (int)(rawBox.Width * 1.45));
            int padH = Math.Max(44, (int)(rawBox.Height * 2.35));
            int x = rawBox.X + (rawBox.Width / 2) - (padW / 2);
            int y = rawBox.Y - (int)(rawBox.Height * 0.35);

            var athleteBox = new Rect(x, y, padW, padH).Intersect(new Rect(0, 0, width, height));
            // The body box must still be at least 16x28 after clipping.
            if (athleteBox.Width < 16 || athleteBox.Height < 28) continue;
            // When grass is available, the region under the box's feet must be mostly green.
            if (fieldAvailable && !IsStandingOnField(fieldMask, athleteBox)) continue;

            candidateRects.Add(athleteBox);
        }

        // Boxes are merged at IoU 0.55 and then filtered by size against the scaled tag box.
        // MergeOverlappingBoxes also sorts the list in place by area.
        candidateRects = MergeOverlappingBoxes(candidateRects, 0.55)
            .Where(b => IsPlausibleAthleteBox(b, taggedBox, width, height))
            .ToList();

        // Add kinematic prediction box for visual tracking continuity during occlusions
        Rect? predictedBox = null;
        // The prediction box is added only within 18 analyzed frames of a lock, while track
        // scoring below allows 30. It uses the tag size when the tag is larger than 20x30.
        // Otherwise it is 46x92 scaled by analysisScale, never below half size.
        if (trackedPosition != null && framesSinceLock <= 18.0)
        {
            int predW = taggedBox.Width > 20 ? taggedBox.Width : (int)(46 * Math.Max(0.5, analysisScale));
            int predH = taggedBox.Height > 30 ? taggedBox.Height : (int)(92 * Math.Max(0.5, analysisScale));
            // The predicted center is the last tracked center plus one velocity step.
            // ScanVideoAsync measures the velocity between analyzed frames, not between video
            // frames.
            var predCenter = new Point2d(trackedPosition.Value.X + trackedVelocity.X, trackedPosition.Value.Y + trackedVelocity.Y);
            var predRect = new Rect(
                (int)(predCenter.X - (predW / 2.0)),
                (int)(predCenter.Y - (predH / 2.0)),
                predW,
                predH).Intersect(new Rect(0, 0, width, height));

            // The prediction must be at least 18x30 after clipping and on grass when gating
            // applies. It is skipped if any detected box overlaps it with IoU above 0.45, so it
            // only fills gaps where detection found nothing.
            if (predRect.Width >= 18 && predRect.Height >= 30 && (!fieldAvailable || IsStandingOnField(fieldMask, predRect)))
            {
                bool overlappingExisting = candidateRects.Any(c => ComputeIoU(c, predRect) > 0.45);
                if (!overlappingExisting)
                {
                    candidateRects.Add(predRect);
                    predictedBox = predRect;
                }
            }
        }

        // This is true within 1.2 s of the tag timestamp. It relaxes both the predicted-box cap
        // and the adjacent-player penalty.
        bool nearTagTime = profile.HasVisualTag && Math.Abs(timestampSeconds - profile.TaggedTimestampSeconds) < 1.2;

        // Only the best candidate's binary torso crop is kept and the others are disposed as the
        // loop goes. The caller receives the kept crop and must dispose it.
        Mat? bestBinaryCrop = null;
        CandidateBoxInfo? bestCandidate = null;

        foreach (var box in candidateRects)
        {
            // Multi-factor scoring: kit density + HSV histogram similarity
            double colorScore = ComputeJerseyColorDensity(jerseyMask, box);
            // Blends mask density (55%) with histogram similarity (45%). For example, density 0.6
            // and histogram 0.8 give 0.33 + 0.36 = 0.69.
            if (profile.TaggedHistogram != null)
            {
                double histScore = CompareHistogramSimilarity(hsv, box, profile.TaggedHistogram);
                colorScore = (colorScore * 0.55) + (histScore * 0.45);
            }

            // A color score of at least 0.28 tells the OCR step that kit-colored foreground was
            // found in this box.
            bool foundForeground = colorScore >= 0.28;
            var (ocrConfidence, recognizedDigits, binaryTorso) = await _ocrRecognizer.EvaluatePlayerTorsoAsync(
                frameBgr, box, profile.JerseyNumber, profile.Polarity, foundForeground);

            // Kinematic subject locking / continuous visual tracker
            double visualTrackScore = 0.0;
            // The distance score falls from 1 at the predicted center to 0 at 16% of the larger
            // frame side. It is then multiplied by a decay that drops 1/32 per frame, down to
            // 0.25. At 1280x720 the limit is 204.8 px, so a distance of 102.4 px at
            // framesSinceLock 8 gives 0.5 × 0.75 = 0.375.
            if (trackedPosition != null && framesSinceLock <= 30.0)
            {
                var boxCenter = new Point2d(box.X + (box.Width / 2.0), box.Y + (box.Height / 2.0));
                var predictedCenter = new Point2d(trackedPosition.Value.X + trackedVelocity.X, trackedPosition.Value.Y + trackedVelocity.Y);
                double dist = Math.Sqrt(Math.Pow(boxCenter.X - predictedCenter.X, 2) + Math.Pow(boxCenter.Y - predictedCenter.Y, 2));
                double maxAllowedDist = Math.Max(width, height) * 0.16;
                double decay = Math.Max(0.25, 1.0 - (framesSinceLock / 32.0));
                visualTrackScore = Math.Clamp(1.0 - (dist / maxAllowedDist), 0, 1) * decay;
            }

            // IoU overlap with manual tag anchor
            if (profile.HasVisualTag && Math.Abs(timestampSeconds - profile.TaggedTimestampSeconds) < 1.2 && ComputeIoU(box, taggedBox) > 0.25)
            {
                // Near the tag time, a box overlapping the tag box with IoU above 0.25 gets a
                // track score of at least 0.95.
                visualTrackScore = Math.Max(visualTrackScore, 0.95);
            }

            // Penalize predicted-only boxes during long occlusions to avoid locking into irrelevant action
            if (predictedBox != null && box == predictedBox.Value && !nearTagTime)
            {
                // Capping at 0.50 keeps a predicted-only box below the 0.58 that the tracking tier
                // requires, so away from the tag it can only score in the fallback tier.
                visualTrackScore = Math.Min(visualTrackScore, 0.50);
            }

            // Local motion energy around jersey
            double actionScore = ComputeLocalActionScore(frameBgr, motionMask, box, candidateRects);

            // Tighter lateral guard: trailing adjacent kids must have OCR confidence when tracking
            bool blockedAdjacentTracking =
                !string.IsNullOrEmpty(recognizedDigits) &&
                ocrConfidence < 0.45 &&
                !nearTagTime;
            // The guard applies when digits were read but OCR confidence is below 0.45 away from
            // the tag time. The track score is then scaled to 45%, and the tracking tier below is
            // skipped.
            if (blockedAdjacentTracking)
            {
                visualTrackScore *= 0.45;
            }

            // Score composition with color-match fallback
            double totalScore;
            // There are three tiers with different ceilings: OCR lock (base 0.52, cap 0.99),
            // tracking (cap 0.9) and fallback (cap 0.42). For example, OCR 0.8, color 0.6 and
            // action 0.5 give 0.52 + 0.272 + 0.06 + 0.05 = 0.902.
            if (ocrConfidence >= 0.64)
            {
                totalScore = Math.Clamp(0.52 + (ocrConfidence * 0.34) + (colorScore * 0.100) + (actionScore * 0.100), 0.0, 0.99);
            }
            else if (!blockedAdjacentTracking && visualTrackScore >= 0.58 && colorScore >= 0.50)
            {
                totalScore = Math.Clamp(0.34 + (visualTrackScore * 0.38) + (colorScore * 0.16) + (actionScore * 0.14), 0.0, 0.9);
            }
            else
            {
                totalScore = Math.Clamp((ocrConfidence * 0.40) + (colorScore * 0.14) + (visualTrackScore * 0.20) + (actionScore * 0.08), 0.0, 0.42);
            }

            if (profile.PrioritizeActionMoments)
            {
                // The action multiplier runs from 0.86 at no action to 1.14 at full action. At
                // action 0.5 it is exactly 1.0.
                totalScore = Math.Clamp(totalScore * (0.86 + (0.28 * actionScore)), 0.0, 0.99);
            }

            var candInfo = new CandidateBoxInfo
            {
                BoundingBox = box,
                TotalConfidence = totalScore,
                OcrScore = ocrConfidence,
                ColorMatchScore = colorScore,
                VisualTrackScore = visualTrackScore,
                ActionScore = actionScore,
                RecognizedDigits = recognizedDigits
            };
            telemetry.AllCandidates.Add(candInfo);

            // Strict greater-than keeps the earlier candidate on ties. The order is merged boxes
            // by descending area, with the predicted box last.
            if (bestCandidate == null || candInfo.TotalConfidence > bestCandidate.TotalConfidence)
            {
                bestCandidate = candInfo;
                bestBinaryCrop?.Dispose();
                bestBinaryCrop = binaryTorso;
            }
            else
            {
                binaryTorso?.Dispose();
            }
        }

        // When there are no candidates, the telemetry keeps its defaults: no TargetBox and a null
        // crop.
        if (bestCandidate != null)
        {
            bestCandidate.IsPrimaryTarget = true;
            telemetry.CombinedConfidence = bestCandidate.TotalConfidence;
            telemetry.OcrConfidence = bestCandidate.OcrScore;
            telemetry.ColorConfidence = bestCandidate.ColorMatchScore;
            telemetry.TrajectoryConfidence = bestCandidate.VisualTrackScore;
            telemetry.ActionIntensity = bestCandidate.ActionScore;
            telemetry.TargetBox = bestCandidate.BoundingBox;
            telemetry.OcrMatchedText = bestCandidate.RecognizedDigits;

            // The reason label uses its own thresholds: OCR at 0.64, visual at 0.55, and 0.55 for
            // the action suffix.
            if (bestCandidate.OcrScore >= 0.64)
                telemetry.PrimaryReason = $"Jersey #{profile.JerseyNumber} OCR Lock" + (bestCandidate.ActionScore > 0.55 ? " + Ball Action" : "");
            else if (bestCandidate.VisualTrackScore >= 0.55)
                telemetry.PrimaryReason = $"Visual Lock #{profile.JerseyNumber}" + (bestCandidate.ActionScore > 0.55 ? " + High Speed" : "");
            else
                telemetry.PrimaryReason = "Kit Color + Motion Match";
        }

        return (telemetry, bestBinaryCrop);
    }

    /// <summary>Scan full video and emit per-frame telemetry.</summary>
    public async Task<List<FrameTelemetry>> ScanVideoAsync(
        string videoPath,
        PlayerProfile profile,
        IProgress<ScanProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        // The cache is cleared under the same lock that BuildClipsFromTelemetry uses, so
        // thumbnails from an earlier scan are not reused.
        lock (_thumbCache) { _thumbCache.Clear(); }

        // Task.Run keeps decoding off the caller's thread. Cancellation is checked at the top of
        // every loop pass, for skipped and analyzed frames alike.
        return await Task.Run(async () =>
        {
            var results = new List<FrameTelemetry>();
            using var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY);
            if (!capture.IsOpened())
                throw new InvalidOperationException($"Could not open video file: {videoPath}");

            // Falls back to 30 fps when the reported rate is not strictly between 1 and 240. The
            // frame count feeds only progress and ETA; the loop itself stops when Grab or Read
            // fails.
            double fps = capture.Fps > 1.0 && capture.Fps < 240 ? capture.Fps : 30.0;
            int totalFrames = Math.Max(1, capture.FrameCount);
            int frameWidth = Math.Max(1, capture.FrameWidth);

            // Downscale ultra-HD feeds to 1280-width proxies for real-time processing
            double analysisScale = frameWidth > 1280 ? 1280.0 / frameWidth : 1.0;

            // Dynamic frame sampling scheduler:
            // Tracking: 6 Hz | Searching: 3 Hz
            int trackingStride = Math.Max(1, (int)Math.Round(fps / 6.0));
            // At 30 fps the strides are 5 frames while tracking and 10 while searching; at 25 fps
            // they are 4 and 8. Frames wider than 1280 are scaled so a 1920 feed becomes 1280x720
            // (scale 0.667).
            int searchingStride = Math.Max(1, (int)Math.Round(fps / 3.0));

            // These Mats are reused every iteration. prevGray holds the analysis-size gray of the
            // last analyzed frame, not of the last grabbed one.
            using var frame = new Mat();
            using var small = new Mat();
            using var prevGray = new Mat();
            Point2d? trackedCenter = null;
            Point2d trackedVelocity = new Point2d(0, 0);
            // Starting at 999 means no track exists until the tag frame or a confident detection.
            double framesSinceLock = 999.0;

            bool hasTag = profile.HasVisualTag && profile.TaggedBoundingBox.Width > 0;
            // With no tag, tagFrame is -1 and never matches. A tag at 12.5 s in a 30 fps video
            // gives frame 375.
            int tagFrame = hasTag ? (int)Math.Round(profile.TaggedTimestampSeconds * fps) : -1;
            // The tag center is scaled into analysis coordinates so it matches trackedCenter and
            // the boxes that AnalyzeSingleFrameAsync returns.
            var tagCenter = new Point2d(
                (profile.TaggedBoundingBox.X + (profile.TaggedBoundingBox.Width / 2.0)) * analysisScale,
                (profile.TaggedBoundingBox.Y + (profile.TaggedBoundingBox.Height / 2.0)) * analysisScale);

            var stopwatch = Stopwatch.StartNew();
            int analyzedCount = 0;
            int frameIdx = 0;
            int nextAnalysisFrame = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Skipped frames are only grabbed. frameIdx still counts them, so it stays the
                // true source index used for timestamps and thumbnail seeks.
                if (frameIdx < nextAnalysisFrame)
                {
                    // Skipped frames: grab() advances the decoder without expensive row unpacking/memory copies
                    if (!capture.Grab()) break;
                    frameIdx++;
                    continue;
                }

                // Analysis frame: decode it
                if (!capture.Read(frame) || frame.Empty()) break;

                // Pin exact manual tag center on the user's tagged frame
                if (frameIdx == tagFrame)
                {
                    // Resetting the track on the tag frame happens before analysis, so the tag
                    // frame itself is scored with a fresh lock at the tag center.
                    trackedCenter = tagCenter;
                    trackedVelocity = new Point2d(0, 0);
                    framesSinceLock = 0.0;
                }

                // Timestamps come from index ÷ fps, not from container timestamps.
                double timestampSec = frameIdx / fps;

                // analysisFrame refers to either the decoded frame or the reused downscaled
                // buffer; neither is owned separately.
                Mat analysisFrame = frame;
                if (analysisScale < 0.999)
                {
                    Cv2.Resize(frame, small, new Size(0, 0), analysisScale, analysisScale, InterpolationFlags.Area);
                    analysisFrame = small;
                }

                // The previous gray frame is passed only when its size matches the current
                // analysis frame.
                var (telemetry, torsoPreview) = await AnalyzeSingleFrameAsync(
                    analysisFrame,
                    prevGray.Empty() || prevGray.Size() != analysisFrame.Size() ? null : prevGray,
                    frameIdx,
                    timestampSec,
                    profile,
                    trackedCenter,
                    trackedVelocity,
                    framesSinceLock,
                    analysisScale);

                // Update tracking position memory for kinematic motion prediction
                if (telemetry.TargetBox != null && telemetry.CombinedConfidence >= Math.Max(0.38, profile.SensitivityThreshold - 0.08))
                {
                    // The track moves only when confidence reaches max(0.38, sensitivity - 0.08);
                    // with sensitivity 0.55 that is 0.47.
                    var box = telemetry.TargetBox.Value;
                    var newCenter = new Point2d(box.X + (box.Width / 2.0), box.Y + (box.Height / 2.0));
                    // Velocity is 0.65 times the displacement since the last tracked center, and
                    // only when the lock is recent (16 frames or fewer). Otherwise it resets to
                    // zero. A move of 40 px gives 26 px per analyzed frame.
                    if (trackedCenter != null && framesSinceLock <= 16.0)
                    {
                        double smoothing = 0.65;
                        double dx = (newCenter.X - trackedCenter.Value.X) * smoothing;
                        double dy = (newCenter.Y - trackedCenter.Value.Y) * smoothing;
                        trackedVelocity = new Point2d(dx, dy);
                    }
                    else
                    {
                        trackedVelocity = new Point2d(0, 0);
                    }

                    trackedCenter = newCenter;
                    // OCR of 0.62 or more resets the lock age to 0. Otherwise the age is halved,
                    // but never below 1 and never increased: 10 becomes 5, 1 stays 1, 0 stays 0,
                    // and 999 becomes 499.5.
                    framesSinceLock = telemetry.OcrConfidence >= 0.62 ? 0.0 : Math.Min(framesSinceLock, Math.Max(1.0, framesSinceLock * 0.5));
                }
                else
                {
                    // The age counts analyzed frames, so its real-time length depends on the
                    // current stride.
                    framesSinceLock += 1.0;
                }

                // prevGray is updated after analysis, so the next motion mask spans the whole
                // stride of skipped frames.
                Cv2.CvtColor(analysisFrame, prevGray, ColorConversionCodes.BGR2GRAY);

                // Scale telemetry boxes back up to original source resolution coordinates
                if (analysisScale < 0.999)
                {
                    // Tracking state stays in analysis coordinates, while the stored telemetry and
                    // the HUD use source coordinates.
                    ScaleTelemetryBoxes(telemetry, 1.0 / analysisScale);
                }

                results.Add(telemetry);
                analyzedCount++;
                double conf = telemetry.CombinedConfidence;

                // Dynamic acceleration/backoff scheduling
                bool isTracking = (framesSinceLock <= 30.0) || (conf >= 0.30);
                // The loop counts as tracking within 30 analyzed frames of a lock or at confidence
                // 0.30 and above. Until one of these holds, the slower search stride is used.
                int stride = isTracking ? trackingStride : searchingStride;
                nextAnalysisFrame = frameIdx + stride;

                // Sync target analysis grid to exactly land on the tag frame
                if (frameIdx < tagFrame && nextAnalysisFrame > tagFrame)
                {
                    // This lands the grid exactly on the tag frame. For example, at frame 370 with
                    // stride 10 and tag frame 375, the next analysis is 375 instead of 380.
                    nextAnalysisFrame = tagFrame;
                }

                // Progress is reported every third analyzed frame and when the next analysis would
                // be past the reported frame count.
                if (progress != null && (analyzedCount % 3 == 0 || nextAnalysisFrame >= totalFrames))
                {
                    // The HUD is drawn on the full-resolution frame, which matches the telemetry
                    // that was just scaled back.
                    using var annotated = RenderDiagnosticHud(frame, telemetry, profile);
                    using var smallPreview = new Mat();
                    // Previews are capped at 960 px wide.
                    double previewScale = annotated.Width > 960 ? 960.0 / annotated.Width : 1.0;
                    if (previewScale < 0.999)
                    {
                        Cv2.Resize(annotated, smallPreview, new Size(0, 0), previewScale, previewScale, InterpolationFlags.Area);
                    }

                    var jpegPreview = EncodeJpeg(previewScale < 0.999 ? smallPreview : annotated, 80);
                    var torsoPreviewPng = torsoPreview != null ? EncodePng(torsoPreview) : null;

                    // A floor of 0.05 s avoids dividing by a near-zero elapsed time. ETA uses
                    // media seconds processed per wall second: 60 s of video in 20 s is 3x, so 120
                    // s remaining gives 40 s.
                    double elapsedSec = Math.Max(0.05, stopwatch.Elapsed.TotalSeconds);
                    double processFps = frameIdx / elapsedSec;
                    double percent = Math.Clamp(((double)frameIdx / totalFrames) * 100.0, 0.0, 100.0);
                    double mediaSecondsPerSecond = timestampSec / elapsedSec;
                    double remainingMediaSeconds = Math.Max(0, (totalFrames / fps) - timestampSec);
                    double etaTimeRemaining = mediaSecondsPerSecond > 0.01
                        ? remainingMediaSeconds / mediaSecondsPerSecond
                        : 0;

                    progress.Report(new ScanProgressReport
                    {
                        ProgressPercent = percent,
                        CurrentFrame = frameIdx,
                        TotalFrames = totalFrames,
                        CurrentTimeSeconds = timestampSec,
                        ProcessingFps = processFps,
                        EtaSeconds = etaTimeRemaining,
                        LatestTelemetry = telemetry,
                        AnnotatedFramePreviewJpeg = jpegPreview,
                        TorsoOcrCropPreviewPng = torsoPreviewPng
                    });
                }

                // The torso crop is disposed every iteration, after any PNG encode.
                torsoPreview?.Dispose();
                frameIdx++;
            }

            return results;
        }, cancellationToken);
    }

    /// <summary>Segment continuous target presence into pre/post padded DetectedClips.</summary>
    public List<DetectedClip> BuildClipsFromTelemetry(
        string? videoPath,
        IReadOnlyList<FrameTelemetry> telemetryList,
        PlayerProfile profile,
        double totalDurationSeconds)
    {
        var clips = new List<DetectedClip>();
        // An empty telemetry list yields no clips.
        if (telemetryList.Count == 0) return clips;

        double sensitivity = profile.SensitivityThreshold;

        // 3-frame weighted moving average to smooth confidence jitter
        var smoothedConf = new double[telemetryList.Count];
        // Weights are 0.5 for the frame and 0.25 for each neighbor, renormalized at the ends.
        // Values 0.2, 0.8, 0.6 give 0.6 in the middle; the first frame gets (0.1 + 0.2) / 0.75 =
        // 0.4.
        for (int i = 0; i < telemetryList.Count; i++)
        {
            double sum = telemetryList[i].CombinedConfidence * 0.5;
            double weight = 0.5;
            if (i > 0) { sum += telemetryList[i - 1].CombinedConfidence * 0.25; weight += 0.25; }
            if (i + 1 < telemetryList.Count) { sum += telemetryList[i + 1].CombinedConfidence * 0.25; weight += 0.25; }
            smoothedConf[i] = sum / weight;
        }

        var rawSegments = new List<(double start, double end, int peakIdx, double peakConf, bool isOcr, bool isAction)>();
        bool inSegment = false;
        double segStart = 0.0;
        int segPeakIdx = 0;
        double segPeakConf = 0.0;
        bool segOcr = false;
        bool segAction = false;

        for (int i = 0; i < telemetryList.Count; i++)
        {
            var t = telemetryList[i];
            double conf = smoothedConf[i];

            // Segments open and close on the smoothed value. The peak, OCR flag (0.62) and action
            // flag (0.55) use raw per-frame values.
            if (conf >= sensitivity)
            {
                if (!inSegment)
                {
                    inSegment = true;
                    segStart = t.TimestampSeconds;
                    segPeakIdx = i;
                    segPeakConf = t.CombinedConfidence;
                    segOcr = t.OcrConfidence >= 0.62;
                    segAction = t.ActionIntensity >= 0.55;
                }
                else
                {
                    if (t.CombinedConfidence > segPeakConf)
                    {
                        segPeakConf = t.CombinedConfidence;
                        segPeakIdx = i;
                    }
                    if (t.OcrConfidence >= 0.62) segOcr = true;
                    if (t.ActionIntensity >= 0.55) segAction = true;
                }
            }
            else if (inSegment)
            {
                inSegment = false;
                // A segment ends at the timestamp of the last frame still at or above the
                // threshold.
                double segEnd = telemetryList[Math.Max(0, i - 1)].TimestampSeconds;
                rawSegments.Add((segStart, segEnd, segPeakIdx, segPeakConf, segOcr, segAction));
            }
        }

        if (inSegment)
        {
            // A segment still open at the end closes at the last telemetry timestamp.
            double segEnd = telemetryList[^1].TimestampSeconds;
            rawSegments.Add((segStart, segEnd, segPeakIdx, segPeakConf, segOcr, segAction));
        }

        if (rawSegments.Count == 0) return clips;

        // Merge segments separated by <= 2.0 seconds gap
        var mergedSegments = new List<(double start, double end, int peakIdx, double peakConf, bool isOcr, bool isAction)>();
        foreach (var seg in rawSegments)
        {
            // Segments are in time order, and gaps of 2.0 s or less are merged, keeping the higher
            // peak (the earlier one on ties). For example, [10,14] and [15.5,18] become [10,18].
            if (mergedSegments.Count > 0 && (seg.start - mergedSegments[^1].end) <= 2.0)
            {
                var prev = mergedSegments[^1];
                int bestIdx = seg.peakConf > prev.peakConf ? seg.peakIdx : prev.peakIdx;
                double bestConf = Math.Max(seg.peakConf, prev.peakConf);
                mergedSegments[^1] = (prev.start, Math.Max(prev.end, seg.end), bestIdx, bestConf, prev.isOcr || seg.isOcr, prev.isAction || seg.isAction);
            }
            else
            {
                mergedSegments.Add(seg);
            }
        }

        // Apply pre/post roll padding, prevent overlapping starts
        var paddedSegments = new List<(double start, double end, int peakIdx, double peakConf, bool isOcr, bool isAction)>();
        for (int i = 0; i < mergedSegments.Count; i++)
        {
            var seg = mergedSegments[i];
            // Pre-roll padding stops at 0, and post-roll stops at the duration when the duration
            // is known.
            double start = Math.Max(0.0, seg.start - profile.PreRollSeconds);
            double end = totalDurationSeconds > 0 ? Math.Min(totalDurationSeconds, seg.end + profile.PostRollSeconds) : (seg.end + profile.PostRollSeconds);

            // When padding makes a clip start before the previous one ends, both are cut at the
            // midpoint of the unpadded gap. Ends at 20 and 25 with 3 s pre-roll and 4 s post-roll
            // overlap (24 > 22), so both split at 22.5.
            if (paddedSegments.Count > 0 && start < paddedSegments[^1].end)
            {
                double midpoint = (mergedSegments[i - 1].end + seg.start) / 2.0;
                var prev = paddedSegments[^1];
                paddedSegments[^1] = (prev.start, midpoint, prev.peakIdx, prev.peakConf, prev.isOcr, prev.isAction);
                start = midpoint;
            }
            paddedSegments.Add((start, end, seg.peakIdx, seg.peakConf, seg.isOcr, seg.isAction));
        }

        // One capture is opened lazily on the first cache miss, reused for all clips, and disposed
        // in the finally block.
        VideoCapture? thumbCapture = null;
        bool canDecodeVideo = !string.IsNullOrEmpty(videoPath) && File.Exists(videoPath);

        try
        {
            int clipNum = 1;
            foreach (var seg in paddedSegments)
            {
                var peakTelemetry = telemetryList[seg.peakIdx];

                // Thumbnail generation with session caching
                byte[]? thumbBytes = null;
                // Keys by source frame index, so the same peak frame in a later call hits the
                // cache.
                var cacheKey = ((videoPath ?? string.Empty), peakTelemetry.FrameIndex);
                lock (_thumbCache)
                {
                    _thumbCache.TryGetValue(cacheKey, out thumbBytes);
                }

                if (thumbBytes == null && canDecodeVideo)
                {
                    if (thumbCapture == null)
                    {
                        try
                        {
                            // If opening throws, thumbnail decoding is turned off for the
                            // remaining clips.
                            thumbCapture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY);
                        }
                        catch
                        {
                            canDecodeVideo = false;
                        }
                    }

                    if (thumbCapture != null && thumbCapture.IsOpened())
                    {
                        // Seeks by source frame index, then reads that frame. If the capture never
                        // opened, clips get no thumbnail.
                        thumbCapture.Set(VideoCaptureProperties.PosFrames, peakTelemetry.FrameIndex);
                        using var peakFrame = new Mat();
                        if (thumbCapture.Read(peakFrame) && !peakFrame.Empty())
                        {
                            using var annotatedThumb = RenderDiagnosticHud(peakFrame, peakTelemetry, profile);
                            using var resizedThumb = new Mat();
                            // Resizes to a fixed 240x135 regardless of the source aspect ratio.
                            Cv2.Resize(annotatedThumb, resizedThumb, new Size(240, 135), 0, 0, InterpolationFlags.Linear);
                            thumbBytes = EncodeJpeg(resizedThumb, 85);
                            lock (_thumbCache)
                            {
                                _thumbCache[cacheKey] = thumbBytes;
                            }
                        }
                    }
                }

                string title = seg.isOcr
                    ? (seg.isAction ? $"#{profile.JerseyNumber} OCR + Ball Touch" : $"#{profile.JerseyNumber} Jersey OCR Lock")
                    : (seg.isAction ? "Visual Lock + High Action" : "Visual + Kit Track");
                
                var tracklet = new List<TrackPoint>();
                // The tracklet takes every frame within 0.5 s of the padded span whose confidence
                // reaches max(0.42, sensitivity - 0.12). Boxes are in source pixels.
                double trackletThreshold = Math.Max(0.42, profile.SensitivityThreshold - 0.12);
                foreach (var t in telemetryList)
                {
                    if (t.TimestampSeconds < seg.start - 0.5 || t.TimestampSeconds > seg.end + 0.5) continue;
                    if (t.TargetBox == null || t.CombinedConfidence < trackletThreshold) continue;
                    
                    var bbox = t.TargetBox.Value;
                    tracklet.Add(new TrackPoint
                    {
                        T = t.TimestampSeconds,
                        X = bbox.X,
                        Y = bbox.Y,
                        W = bbox.Width,
                        H = bbox.Height,
                        Confidence = t.CombinedConfidence
                    });
                }

                // Clip numbers start at 1 and follow time order.
                clips.Add(new DetectedClip
                {
                    SourceVideoPath = videoPath,
                    Track = tracklet,
                    ClipNumber = clipNum,
                    Title = $"{profile.PlayerName} #{profile.JerseyNumber} — Play {clipNum}",
                    StartSeconds = seg.start,
                    EndSeconds = seg.end,
                    PeakTimestampSeconds = peakTelemetry.TimestampSeconds,
                    PeakFrameIndex = peakTelemetry.FrameIndex,
                    PeakConfidence = seg.peakConf,
                    HasOcrConfirmation = seg.isOcr,
                    HasHighAction = seg.isAction,
                    TriggerSummary = title,
                    ThumbnailJpeg = thumbBytes
                });
                clipNum++;
            }
        }
        finally
        {
            thumbCapture?.Dispose();
        }

        return clips;
    }

    /// <summary>Render professional minimal HUD overlay (tracking bracket + confidence chip) for thumbnails/exports.</summary>
    public Mat RenderDiagnosticHud(Mat sourceBgr, FrameTelemetry telemetry, PlayerProfile profile, bool showAllCandidates = true)
    {
        // Drawing goes onto a clone, so the source stays untouched. The caller owns and disposes
        // the returned Mat.
        var canvas = sourceBgr.Clone();

        // Draw faint secondary/suspect candidate bounding boxes
        if (showAllCandidates)
        {
            // Non-primary candidates are drawn as thin 1 px outlines.
            foreach (var cand in telemetry.AllCandidates)
            {
                if (cand.IsPrimaryTarget) continue;
                var subtle = Scalar.FromRgb(75, 110, 140);
                Cv2.Rectangle(canvas, cand.BoundingBox, subtle, 1, LineTypes.AntiAlias);
            }
        }

        // The main bracket and label appear only at confidence 0.30 or above.
        if (telemetry.TargetBox != null && telemetry.CombinedConfidence >= 0.30)
        {
            var r = telemetry.TargetBox.Value;
            bool meetsTarget = telemetry.CombinedConfidence >= profile.SensitivityThreshold;
            bool hasOcr = telemetry.OcrConfidence >= 0.62;

            // Color priority is OCR lock first, then meeting the sensitivity threshold, then
            // everything else. Scalar.FromRgb reorders its arguments into OpenCV's BGR.
            Scalar accent;
            if (hasOcr)
                accent = Scalar.FromRgb(245, 158, 11); // Amber / Gold
            else if (meetsTarget)
                accent = Scalar.FromRgb(16, 185, 129); // Emerald Green
            else
                accent = Scalar.FromRgb(56, 189, 248); // Sky Blue

            // Corner bracket style tracking frame
            DrawCornerBrackets(canvas, r, accent, 3);

            // Elliptical ground anchor at the tracked player's feet
            var footCenter = new Point(r.X + (r.Width / 2), r.Bottom - 2);
            // The horizontal radius is half the width plus 6 (at least 14), and the vertical
            // radius is a fifth of the width (at least 6).
            var axes = new Size(Math.Max(14, (r.Width / 2) + 6), Math.Max(6, r.Width / 5));
            Cv2.Ellipse(canvas, footCenter, axes, 0, 0, 360, accent, 2, LineTypes.AntiAlias);

            // Minimal confidence label chip above tracker
            string labelTxt = hasOcr ? $"#{profile.JerseyNumber} OCR LOCK ({Math.Round(telemetry.CombinedConfidence * 100)}%)" : $"{profile.PlayerName} #{profile.JerseyNumber} ({Math.Round(telemetry.CombinedConfidence * 100)}%)";
            var textSize = Cv2.GetTextSize(labelTxt, HersheyFonts.HersheySimplex, 0.52, 2, out _);

            // Centers the chip over the box and clamps it to the canvas width. chipY is at least
            // 26 so the label does not leave the top edge.
            int chipX = Math.Clamp(r.X + (r.Width / 2) - (textSize.Width / 2) - 8, 4, Math.Max(4, canvas.Width - textSize.Width - 20));
            int chipY = Math.Max(26, r.Y - 10);
            var chipRect = new Rect(chipX, chipY - textSize.Height - 8, textSize.Width + 16, textSize.Height + 12);
            
            // A filled dark chip is drawn first, then the accent outline, then white text on top.
            Cv2.Rectangle(canvas, chipRect, Scalar.FromRgb(11, 15, 23), -1, LineTypes.Link8);
            Cv2.Rectangle(canvas, chipRect, accent, 2, LineTypes.Link8);

            Cv2.PutText(canvas, labelTxt, new Point(chipX + 8, chipY - 2),
                HersheyFonts.HersheySimplex, 0.52, Scalar.White, 1, LineTypes.AntiAlias);
        }

        return canvas;
    }

    private static void DrawCornerBrackets(Mat canvas, Rect r, Scalar color, int thickness)
    {
        // Each corner gets two lines a third of the shorter side long, at least 8 px.
        int cornerLen = Math.Max(8, Math.Min(r.Width, r.Height) / 3);
        Cv2.Line(canvas, r.Left, r.Top, r.Left + cornerLen, r.Top, color, thickness, LineTypes.Link8);
        Cv2.Line(canvas, r.Left, r.Top, r.Left, r.Top + cornerLen, color, thickness, LineTypes.Link8);

        Cv2.Line(canvas, r.Right, r.Top, r.Right - cornerLen, r.Top, color, thickness, LineTypes.Link8);
        Cv2.Line(canvas, r.Right, r.Top, r.Right, r.Top + cornerLen, color, thickness, LineTypes.Link8);

        Cv2.Line(canvas, r.Left, r.Bottom, r.Left + cornerLen, r.Bottom, color, thickness, LineTypes.Link8);
        Cv2.Line(canvas, r.Left, r.Bottom, r.Left, r.Bottom - cornerLen, color, thickness, LineTypes.Link8);

        Cv2.Line(canvas, r.Right, r.Bottom, r.Right - cornerLen, r.Bottom, color, thickness, LineTypes.Link8);
        Cv2.Line(canvas, r.Right, r.Bottom, r.Right, r.Bottom - cornerLen, color, thickness, LineTypes.Link8);
    }

    /// <summary>
    /// Builds a 255/0 mask of pixels near the tagged kit color in OpenCV's 0-180 hue scale.
    /// </summary>
    private static Mat BuildJerseyColorMask(Mat frameHsv, Scalar targetHsv)
    {
        double h = targetHsv.Val0;
        double s = targetHsv.Val1;
        double v = targetHsv.Val2;

        var mask = new Mat(frameHsv.Size(), MatType.CV_8UC1, Scalar.Black);

        // Below saturation 42 the kit counts as gray, so hue is ignored. The mask takes saturation
        // up to 65 with value within 55 of the kit's value.
        if (s < 42)
        {
            // Black/White/Grey fallback
            double minV = Math.Max(0, v - 55);
            double maxV = Math.Min(255, v + 55);
            Cv2.InRange(frameHsv, new Scalar(0, 0, minV), new Scalar(180, 65, maxV), mask);
        }
        else
        {
            double hueTol = 18.0;
            double satMin = Math.Max(45, s - 80);
            double valMin = Math.Max(45, v - 85);

            // Hue wraps at 180. A kit hue of 5 with tolerance 18 is covered by two bands, [0,23]
            // and [167,180], joined with OR.
            if (h - hueTol < 0)
            {
                using var maskA = new Mat();
                using var maskB = new Mat();
                Cv2.InRange(frameHsv, new Scalar(0, satMin, valMin), new Scalar(h + hueTol, 255, 255), maskA);
                Cv2.InRange(frameHsv, new Scalar(180 + (h - hueTol), satMin, valMin), new Scalar(180, 255, 255), maskB);
                Cv2.BitwiseOr(maskA, maskB, mask);
            }
            else if (h + hueTol > 180)
            {
                // The upper wrap case works the same way: hue 170 gives [152,180] and [0,8].
                using var maskA = new Mat();
                using var maskB = new Mat();
                Cv2.InRange(frameHsv, new Scalar(h - hueTol, satMin, valMin), new Scalar(180, 255, 255), maskA);
                Cv2.InRange(frameHsv, new Scalar(0, satMin, valMin), new Scalar(h + hueTol - 180, 255, 255), maskB);
                Cv2.BitwiseOr(maskA, maskB, mask);
            }
            else
            {
                Cv2.InRange(frameHsv, new Scalar(h - hueTol, satMin, valMin), new Scalar(h + hueTol, 255, 255), mask);
            }
        }

        return mask;
    }

    private static Mat BuildFieldMask(Mat frameHsv)
    {
        // Grass is taken as hue 30-90 with saturation and value at least 45. A 15x15 closing then
        // fills small gaps in the green area.
        var fieldMask = new Mat();
        // Baseball/soccer green field grass range
        Cv2.InRange(frameHsv, new Scalar(30, 45, 45), new Scalar(90, 255, 255), fieldMask);
        
        // Cleanup field mask noise
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
        Cv2.MorphologyEx(fieldMask, fieldMask, MorphTypes.Close, kernel);
        return fieldMask;
    }

    /// <summary>
    /// Rejects boxes wider than 1.25 times their height. When the tag is larger than 10x20, height
    /// must be 30%-200% of the tag and width at most 200%. A 40x100 tag allows heights 30-200 and
    /// widths up to 80.
    /// </summary>
    internal static bool IsPlausibleAthleteBox(Rect box, Rect taggedBox, int frameWidth, int frameHeight)
    {
        if (box.Width <= 0 || box.Height <= 0) return false;
        if ((double)box.Width / box.Height > 1.25) return false;

        if (taggedBox.Width > 10 && taggedBox.Height > 20)
        {
            bool heightOk = box.Height <= taggedBox.Height * 2.0 && box.Height >= taggedBox.Height * 0.30;
            bool widthOk = box.Width <= taggedBox.Width * 2.0;
            return heightOk && widthOk;
        }

        // Without a usable tag, absolute limits apply: height at most 55% and width at most 25% of
        // the frame.
        return box.Height <= frameHeight * 0.55 && box.Width <= frameWidth * 0.25;
    }

    private static bool IsStandingOnField(Mat fieldMask, Rect box)
    {
        // The feet strip starts a third of the width to the left, covers five thirds of the width,
        // and reaches below the box. A box at (100,100,30,90) gives (90,175,50,30).
        var feetRect = new Rect(
            box.X - (box.Width / 3),
            box.Bottom - (box.Height / 6),
            box.Width + ((box.Width * 2) / 3),
            Math.Max(4, box.Height / 3)).Intersect(new Rect(0, 0, fieldMask.Width, fieldMask.Height));

        if (feetRect.Width < 4 || feetRect.Height < 3) return false;

        using var roi = new Mat(fieldMask, feetRect);
        // The box counts as standing on the field when 45% or more of the strip is grass.
        return ((double)Cv2.CountNonZero(roi) / (feetRect.Width * feetRect.Height)) >= 0.45;
    }

    private static double ComputeJerseyColorDensity(Mat jerseyMask, Rect athleteBox)
    {
        // The torso is the region 18% in and 14% down, 64% wide and 44% tall.
        var torsoRoi = new Rect(
            athleteBox.X + (int)(athleteBox.Width * 0.18),
            athleteBox.Y + (int)(athleteBox.Height * 0.14),
            Math.Max(4, (int)(athleteBox.Width * 0.64)),
            Math.Max(6, (int)(athleteBox.Height * 0.44))).Intersect(new Rect(0, 0, jerseyMask.Width, jerseyMask.Height));

        if (torsoRoi.Width <= 2 || torsoRoi.Height <= 2) return 0.0;

        using var roi = new Mat(jerseyMask, torsoRoi);
        double ratio = (double)Cv2.CountNonZero(roi) / (torsoRoi.Width * torsoRoi.Height);
        // Coverage is scaled by 1.65, so a torso about 61% kit-colored already scores 1.
        return Math.Clamp(ratio * 1.65, 0.0, 1.0);
    }

    private static double CompareHistogramSimilarity(Mat frameHsv, Rect athleteBox, Mat targetHist)
    {
        var clipped = athleteBox.Intersect(new Rect(0, 0, frameHsv.Width, frameHsv.Height));
        // Clips the box first, and returns 0 if less than 8x12 remains.
        if (clipped.Width < 8 || clipped.Height < 12) return 0.0;

        using var roi = new Mat(frameHsv, clipped);
        using var roiHist = new Mat();
        int[] channels = { 0, 1 };
        int[] histSize = { 30, 32 };
        var ranges = new[] { new Rangef(0, 180), new Rangef(0, 256) };

        Cv2.CalcHist(new[] { roi }, channels, null, roiHist, 2, histSize, ranges);
        Cv2.Normalize(roiHist, roiHist, 0, 1, NormTypes.MinMax);

        double comp = Cv2.CompareHist(targetHist, roiHist, HistCompMethods.Correl);
        // Correlation runs from -1 to 1 and is mapped to 0..1, so 0.4 becomes 0.7.
        return Math.Clamp((comp + 1.0) / 2.0, 0.0, 1.0);
    }

    private static double ComputeLocalActionScore(Mat frameBgr, Mat motionMask, Rect playerBox, List<Rect> allPlayers)
    {
        var localArea = playerBox;
        // Inflate grows each side by 55% of the width and 35% of the height. If the clipped area
        // is 4 px or less in either dimension, motion defaults to 0.35.
        localArea.Inflate((int)(playerBox.Width * 0.55), (int)(playerBox.Height * 0.35));
        localArea = localArea.Intersect(new Rect(0, 0, frameBgr.Width, frameBgr.Height));

        double motionScore = 0.35;
        if (localArea.Width > 4 && localArea.Height > 4)
        {
            using var motionRoi = new Mat(motionMask, localArea);
            // Changed pixels are scaled by 3.8, so 10% changed gives 0.38.
            motionScore = Math.Clamp(((double)Cv2.CountNonZero(motionRoi) / (localArea.Width * localArea.Height)) * 3.8, 0.0, 1.0);
        }

        // Detect small bright ball-like blobs around the player's lower body
        var ballSearch = new Rect(
            playerBox.X - (int)(playerBox.Width * 0.6),
            playerBox.Y + (int)(playerBox.Height * 0.55),
            (int)(playerBox.Width * 2.2),
            (int)(playerBox.Height * 0.65)).Intersect(new Rect(0, 0, frameBgr.Width, frameBgr.Height));

        // Any bright blob (gray level above 215) in the lower search band that is 5-28 px wide and
        // roughly square adds a flat 0.45.
        double ballScore = 0.0;
        if (ballSearch.Width > 8 && ballSearch.Height > 8)
        {
            using var searchRoi = new Mat(frameBgr, ballSearch);
            using var gray = new Mat();
            Cv2.CvtColor(searchRoi, gray, ColorConversionCodes.BGR2GRAY);
            using var thresh = new Mat();
            Cv2.Threshold(gray, thresh, 215, 255, ThresholdTypes.Binary);

            Cv2.FindContours(thresh, out var blobs, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (var b in blobs)
            {
                var bb = Cv2.BoundingRect(b);
                double aspect = (double)bb.Width / Math.Max(1, bb.Height);
                int size = bb.Width;
                if (size >= 5 && size <= 28 && aspect >= 0.65 && aspect <= 1.45)
                {
                    ballScore = 0.45;
                    break;
                }
            }
        }

        // The result is 65% of motion plus the ball bonus, capped at 1.
        return Math.Clamp((motionScore * 0.65) + ballScore, 0.0, 1.0);
    }

    private static List<Rect> MergeOverlappingBoxes(List<Rect> boxes, double iouThreshold)
    {
        if (boxes.Count <= 1) return boxes;

        // Sorts the caller's list in place with the largest area first. Each root then absorbs
        // later boxes whose IoU with the growing union reaches the threshold. There is one pass,
        // so output boxes can still overlap.
        boxes.Sort((a, b) => (b.Width * b.Height).CompareTo(a.Width * a.Height));
        var merged = new List<Rect>();
        bool[] used = new bool[boxes.Count];

        for (int i = 0; i < boxes.Count; i++)
        {
            if (used[i]) continue;
            var root = boxes[i];
            used[i] = true;

            for (int j = i + 1; j < boxes.Count; j++)
            {
                if (used[j]) continue;
                if (ComputeIoU(root, boxes[j]) >= iouThreshold)
                {
                    root = root.Union(boxes[j]);
                    used[j] = true;
                }
            }
            merged.Add(root);
        }
        return merged;
    }

    private static Rect ScaleRect(Rect r, double k)
    {
        // Rounds each field to the nearest integer. At scale 0.667, (300,150,60,120) becomes
        // (200,100,40,80).
        if (Math.Abs(k - 1.0) < 1e-6) return r;
        return new Rect(
            (int)Math.Round(r.X * k),
            (int)Math.Round(r.Y * k),
            (int)Math.Round(r.Width * k),
            (int)Math.Round(r.Height * k));
    }

    private static void ScaleTelemetryBoxes(FrameTelemetry t, double k)
    {
        // Mutates the telemetry in place.
        if (t.TargetBox != null)
        {
            t.TargetBox = ScaleRect(t.TargetBox.Value, k);
        }
        foreach (var cand in t.AllCandidates)
        {
            cand.BoundingBox = ScaleRect(cand.BoundingBox, k);
        }
    }

    private static double ComputeIoU(Rect a, Rect b)
    {
        var inter = a.Intersect(b);
        // Two 10x10 boxes sharing a 5x10 strip give 50 / (100 + 100 - 50) = 1/3.
        if (inter.Width <= 0 || inter.Height <= 0) return 0.0;
        double interArea = inter.Width * inter.Height;
        double unionArea = (a.Width * a.Height) + (b.Width * b.Height) - interArea;
        return unionArea <= 0 ? 0.0 : (interArea / unionArea);
    }

    /// <summary>
    /// Runs OCR without the foreground hint and returns the binary torso as PNG, or null when the
    /// recognizer produced no crop.
    /// </summary>
    public async Task<byte[]?> ExtractTorsoBinaryPreviewAsync(Mat frameBgr, Rect box, PlayerProfile profile)
    {
        var (_, _, binaryTorso) = await _ocrRecognizer.EvaluatePlayerTorsoAsync(
            frameBgr, box, profile.JerseyNumber, profile.Polarity, false);

        if (binaryTorso == null) return null;
        using (binaryTorso)
        {
            return EncodePng(binaryTorso);
        }
    }

    /// <summary>
    /// Releases the OCR recognizer; cached thumbnails are plain byte arrays.
    /// </summary>
    public void Dispose()
    {
        _ocrRecognizer.Dispose();
    }
}
