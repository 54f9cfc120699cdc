/*
 * Scores how well a player's torso in a video frame matches a target jersey number, and returns a
 * confidence, a display label and a binarized snapshot of the best attempt. The constructor
 * renders single-digit templates once in three Hershey fonts. Full-number templates are rendered
 * for one target number at a time and guarded by a lock. Evaluation crops and enhances the torso,
 * thresholds it by polarity, keeps up to two digit-shaped contours, classifies each against the
 * digit templates, matches their union against the full-number templates, and blends these scores
 * by case. An optional external text reader can then raise or cap the score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using System.Threading.Tasks;

namespace ClipMyKid.Services
{
    public sealed class JerseyOcrRecognizer : IDisposable
    {
        /// <summary>
        /// Optional external reader that turns an image into text. When it is null, every OCR step
        /// is skipped. It is static, so all instances share it.
        /// </summary>
        public static Func<Mat, Task<string>>? PlatformTextReader { get; set; }

        /// <summary>
        /// Keys '0' to '9', each with three 28x44 rendered templates. It is filled in the
        /// constructor and read by ClassifySingleDigit without taking the lock.
        /// </summary>
        private readonly Dictionary<char, List<Mat>> _singleDigitTemplates = new();
        /// <summary>
        /// Holds at most one key, the current target number, mapped to its three 44x48 templates.
        /// It is cleared and rebuilt when the target changes.
        /// </summary>
        private readonly Dictionary<string, List<Mat>> _fullNumberTemplates = new();
        /// <summary>
        /// Empty until a number is prepared. It is compared under _tplLock so the same number is
        /// not rebuilt.
        /// </summary>
        private string _cachedTargetNumber = string.Empty;
        /// <summary>
        /// Guards _fullNumberTemplates and _cachedTargetNumber, because evaluations may prepare and
        /// read templates concurrently.
        /// </summary>
        private readonly object _tplLock = new();

        public JerseyOcrRecognizer()
        {
            BuildSingleDigitTemplates();
        }

        private void BuildSingleDigitTemplates()
        {
            var fonts = new[]
            {
                (Font: HersheyFonts.HersheySimplex, Scale: 1.2, Thick: 3),
                (Font: HersheyFonts.HersheyDuplex, Scale: 1.15, Thick: 3),
                (Font: HersheyFonts.HersheyPlain, Scale: 2.2, Thick: 3)
            };
            for (char ch = '0'; ch <= '9'; ch++)
            {
                var list = new List<Mat>();
                var text = ch.ToString();
                foreach (var (font, scale, thick) in fonts)
                {
                    // Each digit is drawn white on a 64x64 black canvas and roughly centred: the
                    // origin x is (64 - text width)/2 and the baseline y is (64 + text height)/2,
                    // clamped so the glyph starts at least 2 px in from the left and the top.
                    using var baseMat = new Mat(64, 64, MatType.CV_8UC1, Scalar.Black);
                    var ts = Cv2.GetTextSize(text, font, scale, thick, out _);
                    var org = new Point((baseMat.Width - ts.Width) / 2, (baseMat.Height + ts.Height) / 2);
                    Cv2.PutText(baseMat, text, new Point(Math.Max(2, org.X), Math.Max(ts.Height + 2, org.Y)), font, scale, Scalar.White, thick, LineTypes.AntiAlias);
                    using var pos = new Mat();
                    Cv2.FindNonZero(baseMat, pos);
                    // Takes the tight box of lit pixels, or a fixed central box if nothing was
                    // drawn. It is then inflated by 2 px and intersected with the canvas, which
                    // leaves a small margin without leaving the image.
                    var bb = pos.Empty() ? new Rect(12, 8, 40, 48) : Cv2.BoundingRect(pos);
                    bb.Inflate(2, 2);
                    bb = bb.Intersect(new Rect(0, 0, baseMat.Width, baseMat.Height));
                    using var crop = new Mat(baseMat, bb);
                    var rsz = new Mat();
                    // 28x44 is the size ClassifySingleDigit resizes each candidate to. Because
                    // image and template are the same size, MatchTemplate gives a single score.
                    Cv2.Resize(crop, rsz, new Size(28, 44), 0, 0, InterpolationFlags.Cubic);
                    list.Add(rsz);
                }
                _singleDigitTemplates[ch] = list;
            }
        }

        /// <summary>
        /// The target is reduced to its digits, so "#07" becomes "07". If no digits remain, the
        /// method returns without touching the cache.
        /// </summary>
        public void PrepareTemplatesForNumber(string targetNumber)
        {
            targetNumber = NormalizeDigitsOnly(targetNumber);
            if (string.IsNullOrEmpty(targetNumber)) return;
            lock (_tplLock)
            {
                // Only one number is cached. Asking for a different number clears the previous
                // entry before rendering the new one.
                if (_cachedTargetNumber == targetNumber) return;
                _fullNumberTemplates.Clear();
                _cachedTargetNumber = targetNumber;

                var fonts = new[]
                {
                    (Font: HersheyFonts.HersheySimplex, Scale: 1.15, Thick: 3),
                    (Font: HersheyFonts.HersheyDuplex, Scale: 1.1, Thick: 3),
                    (Font: HersheyFonts.HersheyPlain, Scale: 2.1, Thick: 3)
                };
                var list = new List<Mat>();
                foreach (var (font, scale, thick) in fonts)
                {
                    // A wider 64x96 canvas fits multi-digit numbers. The result is resized to
                    // 44x48, the same size the union crop in EvaluatePlayerTorsoAsync is resized
                    // to.
                    using var baseMat = new Mat(64, 96, MatType.CV_8UC1, Scalar.Black);
                    var ts = Cv2.GetTextSize(targetNumber, font, scale, thick, out _);
                    var org = new Point((baseMat.Width - ts.Width) / 2, (baseMat.Height + ts.Height) / 2);
                    Cv2.PutText(baseMat, targetNumber, new Point(Math.Max(2, org.X), Math.Max(ts.Height + 2, org.Y)), font, scale, Scalar.White, thick, LineTypes.AntiAlias);
                    using var pos = new Mat();
                    Cv2.FindNonZero(baseMat, pos);
                    var bb = pos.Empty() ? new Rect(8, 8, 72, 48) : Cv2.BoundingRect(pos);
                    bb.Inflate(2, 2);
                    bb = bb.Intersect(new Rect(0, 0, baseMat.Width, baseMat.Height));
                    using var crop = new Mat(baseMat, bb);
                    var rsz = new Mat();
                    Cv2.Resize(crop, rsz, new Size(44, 48), 0, 0, InterpolationFlags.Cubic);
                    list.Add(rsz);
                }
                _fullNumberTemplates[targetNumber] = list;
            }
        }

        /// <summary>
        /// Returns (0, null, null) when the target has no digits or the clipped torso is too small.
        /// Any snapshot returned is a clone that the caller must dispose.
        /// </summary>
        public async Task<(double Score, string? ActualText, Mat? ProcessedSnapshot)> EvaluatePlayerTorsoAsync(
            Mat frameBgr,
            Rect playerBox,
            string targetNumber,
            ClipMyKid.Models.NumberPolarity polarity,
            bool allowPlatformOcr)
        {
            targetNumber = NormalizeDigitsOnly(targetNumber);
            if (string.IsNullOrEmpty(targetNumber)) return (0, null, null);
            PrepareTemplatesForNumber(targetNumber);

            // The jersey area skips 12% of the box width from the left and 10% of its height from
            // the top, then spans 76% of the width and 52% of the height, with minimums of 12 and
            // 14 px. For example, a 100x200 box at (50,40) gives (62,60,76,104).
            var px = playerBox.X + (int)(playerBox.Width * 0.12);
            var py = playerBox.Y + (int)(playerBox.Height * 0.10);
            var pw = Math.Max(12, (int)(playerBox.Width * 0.76));
            var ph = Math.Max(14, (int)(playerBox.Height * 0.52));
            var jersey = new Rect(px, py, pw, ph).Intersect(new Rect(0, 0, frameBgr.Width, frameBgr.Height));
            // The size check applies after clipping to the frame, so boxes partly outside the
            // frame can fall below 10x12 and score zero.
            if (jersey.Width < 10 || jersey.Height < 12) return (0, null, null);

            using var torsoBgr = new Mat(frameBgr, jersey);
            using var gray = new Mat();
            Cv2.CvtColor(torsoBgr, gray, ColorConversionCodes.BGR2GRAY);
            using var upscaled = new Mat();
            // Upscaling to a fixed 96x96 means the contour size and margin limits below are in
            // fixed pixel units, whatever the player's size. CLAHE with clip 2.8 on 4x4 tiles then
            // boosts local contrast.
            Cv2.Resize(gray, upscaled, new Size(96, 96), 0, 0, InterpolationFlags.Cubic);
            using var clahe = Cv2.CreateCLAHE(2.8, new Size(4, 4));
            using var enhanced = new Mat();
            clahe.Apply(upscaled, enhanced);

            var bestScore = 0.0;
            string? bestText = null;
            Mat? bestBinaryPreview = null;
            var platformConfirmed = false;

            // LightOnDark uses Binary so light digits become the white foreground, and DarkOnLight
            // uses BinaryInv. Any other polarity tries both, and the better-scoring pass wins.
            var thresholds = polarity switch
            {
                ClipMyKid.Models.NumberPolarity.LightOnDark => new[] { ThresholdTypes.Binary },
                ClipMyKid.Models.NumberPolarity.DarkOnLight => new[] { ThresholdTypes.BinaryInv },
                _ => new[] { ThresholdTypes.Binary, ThresholdTypes.BinaryInv }
            };

            foreach (var th in thresholds)
            {
                using var binary = new Mat();
                // With Otsu, the threshold is chosen automatically and the 0 passed here is
                // ignored.
                Cv2.Threshold(enhanced, binary, 0, 255, th | ThresholdTypes.Otsu);
                // A 5 px black frame cuts shapes loose from the image edge. Together with the 6 px
                // margin check below, this drops shapes that touch the border.
                Cv2.Rectangle(binary, new Rect(0, 0, binary.Width, binary.Height), Scalar.Black, 5);

                // CComp builds a two-level hierarchy. Only contours without a parent are used, so
                // the holes in 0, 6, 8 and 9 never become candidates.
                Cv2.FindContours(binary, out var contours, out var hierarchy, RetrievalModes.CComp, ContourApproximationModes.ApproxSimple);
                var candidates = new List<Rect>();
                for (var i = 0; i < contours.Length; i++)
                {
                    if (hierarchy[i].Parent != -1) continue;
                    var bb = Cv2.BoundingRect(contours[i]);
                    var heightFrac = (double)bb.Height / binary.Height;
                    var widthFrac = (double)bb.Width / binary.Width;
                    var digitAspect = bb.Width / (double)Math.Max(1, bb.Height);
                    // A candidate must be 20% to 78% of the 96 px height (about 19 to 74 px), 6%
                    // to 80% of the width, have an aspect ratio of 0.14 to 1.4, and lie fully more
                    // than 6 px inside the edges.
                    if (heightFrac < 0.20 || heightFrac > 0.78) continue;
                    if (widthFrac < 0.06 || widthFrac > 0.80) continue;
                    if (digitAspect < 0.14 || digitAspect > 1.4) continue;
                    if (bb.X <= 6 || bb.Right >= binary.Width - 6 || bb.Y <= 6 || bb.Bottom >= binary.Height - 6) continue;
                    candidates.Add(bb);
                }
                if (candidates.Count == 0) continue;

                // Candidates are sorted left to right. If more than two exist, the two tallest are
                // kept and re-sorted by X, so a read never has more than two digits.
                candidates.Sort((a, b) => a.X.CompareTo(b.X));
                if (candidates.Count > 2)
                    candidates = candidates.OrderByDescending(b => b.Height).Take(2).OrderBy(b => b.X).ToList();

                var result = string.Empty;
                var digitScore = 0.0;
                for (var i = 0; i < candidates.Count; i++)
                {
                    var digitRect = candidates[i];
                    digitRect.Inflate(2, 2);
                    digitRect = digitRect.Intersect(new Rect(0, 0, binary.Width, binary.Height));
                    using var digitMat = new Mat(binary, digitRect);
                    // digitScore adds the similarity to the target digit at the same position.
                    // Candidates beyond the target's length add nothing.
                    var (matchedChar, _, probs) = ClassifySingleDigit(digitMat, digitRect.Width / (double)Math.Max(1, digitRect.Height));
                    result += matchedChar;
                    if (i < targetNumber.Length && probs.TryGetValue(targetNumber[i], out var s))
                        digitScore += s;
                }

                // The union of the candidates, with a 3 px margin, is compared as a whole against
                // the full-number templates. This is skipped if it is under 10x16 or no templates
                // are cached.
                var unionRect = candidates[0];
                for (var i = 1; i < candidates.Count; i++) unionRect = unionRect.Union(candidates[i]);
                unionRect.Inflate(3, 3);
                unionRect = unionRect.Intersect(new Rect(0, 0, binary.Width, binary.Height));

                double fullTemplateScore = 0;
                List<Mat>? templates;
                // The read is locked because another call may be clearing and rebuilding the
                // dictionary.
                lock (_tplLock)
                {
                    _fullNumberTemplates.TryGetValue(targetNumber, out templates);
                }
                if (unionRect.Width >= 10 && unionRect.Height >= 16 && templates != null)
                {
                    using var unionMat = new Mat(binary, unionRect);
                    using var sized = new Mat();
                    Cv2.Resize(unionMat, sized, new Size(44, 48), 0, 0, InterpolationFlags.Cubic);
                    foreach (var tpl in templates)
                    {
                        using var res = new Mat();
                        Cv2.MatchTemplate(sized, tpl, res, TemplateMatchModes.CCoeffNormed);
                        Cv2.MinMaxLoc(res, out _, out var maxVal, out _, out _);
                        if (maxVal > fullTemplateScore) fullTemplateScore = maxVal;
                    }
                }

                double combined;
                // There are three score bands: an exact read gives 0.72 to 0.98, a wrong digit
                // count at most 0.28, and the right count with wrong digits at most 0.62. For
                // example, target "23" read as "23" with digit similarities 0.8 and 0.7 and
                // template score 0.6 gives 0.68 + 0.165 + 0.084 = 0.929.
                if (result == targetNumber)
                {
                    var meanDigit = digitScore / Math.Max(1, targetNumber.Length);
                    combined = Math.Clamp(0.68 + meanDigit * 0.22 + fullTemplateScore * 0.14, 0.72, 0.98);
                }
                else if (candidates.Count != targetNumber.Length)
                {
                    combined = Math.Clamp(fullTemplateScore * 0.30, 0, 0.28);
                }
                else
                {
                    combined = Math.Clamp((digitScore / Math.Max(1, targetNumber.Length)) * 0.45 + fullTemplateScore * 0.40, 0, 0.62);
                }

                // Only a strictly better pass replaces the best. The previous preview clone is
                // disposed so only one is kept.
                if (combined > bestScore)
                {
                    bestScore = combined;
                    bestBinaryPreview?.Dispose();
                    bestBinaryPreview = binary.Clone();
                    bestText = result == targetNumber ? "#" + targetNumber : "#" + result;
                }

                // The platform reader is expensive per call; only invoke when the heuristic path is already getting close.
                if (allowPlatformOcr && PlatformTextReader != null && bestScore >= 0.48)
                {
                    // OCR runs on this pass's binary image once bestScore reaches 0.48. A
                    // normalized read equal to or containing the target lifts the score to at
                    // least 0.95 and skips the remaining polarity.
                    var ocrText = await RunPlatformOcrAsync(binary);
                    if (!string.IsNullOrWhiteSpace(ocrText))
                    {
                        var ocrNorm = NormalizeCommonOcrDigitConfusions(ocrText);
                        if (ocrNorm == targetNumber || ocrNorm.Contains(targetNumber, StringComparison.Ordinal))
                        {
                            bestScore = Math.Max(bestScore, 0.95);
                            bestText = "#" + targetNumber + " (OCR)";
                            platformConfirmed = true;
                            break;
                        }
                    }
                }
            }

            // If OCR has not confirmed the number and the score is at least 0.64, the enhanced
            // grayscale is upscaled to 192x192 and read; this step does not check
            // allowPlatformOcr. A read containing the target raises the score to 0.95, other
            // digits cap it at 0.40 and show the read digits, and an empty read caps it at 0.60.
            if (!platformConfirmed && bestScore >= 0.64 && PlatformTextReader != null)
            {
                using var binary = new Mat();
                Cv2.Resize(enhanced, binary, new Size(192, 192), 0, 0, InterpolationFlags.Cubic);
                // A null result, including one from a failed read, becomes an empty string.
                var ocrText = await RunPlatformOcrAsync(binary) ?? "";
                var ocr = NormalizeCommonOcrDigitConfusions(ocrText);
                if (ocr.Length > 0 && ocr.Contains(targetNumber, StringComparison.Ordinal))
                {
                    bestScore = Math.Max(bestScore, 0.95);
                    bestText = "#" + targetNumber + " (OCR)";
                }
                else if (ocr.Length > 0)
                {
                    bestScore = Math.Min(bestScore, 0.40);
                    bestText = "#" + ocr;
                }
                else
                    bestScore = Math.Min(bestScore, 0.60);
            }

            return (bestScore, bestText, bestBinaryPreview);
        }

        /// <summary>
        /// Each candidate is resized to 28x44 and scored per digit by the best CCoeffNormed match
        /// over that digit's three templates. Narrow shapes (aspect under 0.5) get a bonus of 0.14
        /// toward '1'. Very narrow shapes (under 0.35) take a penalty of 0.18 on every other digit.
        /// Scores are clamped to the range 0 to 1.
        /// </summary>
        private (char Character, double Similarity, Dictionary<char, double> CharSimilaritiesForTarget) ClassifySingleDigit(Mat digitBinary, double aspect)
        {
            using var sized = new Mat();
            Cv2.Resize(digitBinary, sized, new Size(28, 44), 0, 0, InterpolationFlags.Cubic);
            var character = '0';
            var bestScore = -1.0;
            var perDigit = new Dictionary<char, double>();
            foreach (var pair in _singleDigitTemplates)
            {
                var ch = pair.Key;
                var maxScore = 0.0;
                foreach (var tpl in pair.Value)
                {
                    using var result = new Mat();
                    Cv2.MatchTemplate(sized, tpl, result, TemplateMatchModes.CCoeffNormed);
                    Cv2.MinMaxLoc(result, out _, out var maxVal, out _, out _);
                    if (maxVal > maxScore) maxScore = maxVal;
                }
                if (ch == '1' && aspect < 0.5) maxScore += 0.14;
                else if (ch != '1' && aspect < 0.35) maxScore -= 0.18;
                perDigit[ch] = Math.Clamp(maxScore, 0, 1);
                if (perDigit[ch] > bestScore)
                {
                    bestScore = perDigit[ch];
                    character = ch;
                }
            }
            return (character, bestScore, perDigit);
        }

        /// <summary>
        /// Returns null if no reader is set or the reader throws.
        /// </summary>
        private async Task<string?> RunPlatformOcrAsync(Mat binarySingleChannel)
        {
            var read = PlatformTextReader;
            if (read == null) return null;
            try
            {
                // The image is placed on a black canvas 96 px wider and 64 px taller, at offset
                // (48,32), which gives 48 px margins left and right and 32 px top and bottom.
                using var padded = new Mat(
                    binarySingleChannel.Height + 64,
                    binarySingleChannel.Width + 96,
                    MatType.CV_8UC1,
                    Scalar.Black);
                using var roi = new Mat(padded, new Rect(48, 32, binarySingleChannel.Width, binarySingleChannel.Height));
                binarySingleChannel.CopyTo(roi);

                return await read(padded);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only ASCII 0 to 9, and null becomes empty.
        /// </summary>
        private static string NormalizeDigitsOnly(string input) =>
            System.Text.RegularExpressions.Regex.Replace(input ?? string.Empty, "[^0-9]", "");

        /// <summary>
        /// The text is uppercased, digit lookalikes are mapped to digits, and everything else is
        /// then stripped. For example, "lO" becomes "LO" and then "10".
        /// </summary>
        private static string NormalizeCommonOcrDigitConfusions(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // Common misreads of digits as letters.
            var t = raw.ToUpperInvariant()
                .Replace('I', '1').Replace('L', '1').Replace('|', '1')
                .Replace('O', '0').Replace('Q', '0')
                .Replace('Z', '2')
                .Replace('S', '5')
                .Replace('B', '8');
            return System.Text.RegularExpressions.Regex.Replace(t, "[^0-9]", "");
        }

        /// <summary>
        /// Disposes every template Mat in both caches and empties them.
        /// </summary>
        public void Dispose()
        {
            foreach (var kv in _singleDigitTemplates) foreach (var m in kv.Value) m.Dispose();
            _singleDigitTemplates.Clear();
            foreach (var kv in _fullNumberTemplates) foreach (var m in kv.Value) m.Dispose();
            _fullNumberTemplates.Clear();
        }
    }
}
