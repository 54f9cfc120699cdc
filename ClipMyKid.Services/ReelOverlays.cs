/*
 * Builds a reel's overlay images once from ReelOptions and the clip list: a name pill, a replay
 * badge, one caption pill per clip, an optional watermark pill, and optional full-frame title and
 * end cards. Each image is drawn with SkiaSharp onto a transparent premultiplied BGRA bitmap, then
 * copied row by row into an OpenCV CV_8UC4 Mat. Text sizes scale from the shorter output side, and
 * card text shrinks until it fits 86% of the width. Typefaces come from a static cache shared
 * under a lock, while the Mats belong to the instance and are released by Dispose.
 */
using System.Globalization;
using OpenCvSharp;
using SkiaSharp;
using ClipMyKid.Models;

namespace ClipMyKid.Services;

/// <summary>
/// Pre-rendered text/badge overlays for highlight reels, drawn once with SkiaSharp
/// (system fonts ≈ SF/San Francisco on macOS, so the branded cards look native) and
/// applied per frame as cheap BGRA alpha blends.
/// </summary>
public sealed class ReelOverlays : IDisposable
{
    /// <summary>
    /// Tried in order; the first family the default font manager matches is used for that weight.
    /// </summary>
    private static readonly string[] FontFamilies = { "Segoe UI", "SF Pro Display", "Helvetica Neue", "Arial", "DejaVu Sans" };
    /// <summary>
    /// Keyed by the weight cast to int, so each weight is resolved once per process; entries are
    /// never removed or disposed.
    /// </summary>
    private static readonly Dictionary<int, SKTypeface> TypefaceCache = new();

    public int Width { get; }
    public int Height { get; }
    public Mat? TitleCard { get; private set; }
    public Mat? EndCard { get; private set; }
    public Mat? KidLabel { get; private set; }
    public Mat? ReplayBadge { get; private set; }
    public Mat? Watermark { get; private set; }
    public List<Mat> Captions { get; } = new();

    /// <summary>Accent color as BGR scalar, for callers that draw with OpenCV.</summary>
    public Scalar AccentBgr { get; private set; } = new(16, 185, 129);

    /// <summary>
    /// Private so that instances only come from Create, which fills every overlay.
    /// </summary>
    private ReelOverlays(int width, int height) { Width = width; Height = height; }

    /// <summary>
    /// Captions are added in clip order, so Captions[i] belongs to clips[i]; the caller owns the
    /// result and must dispose it to free the Mats.
    /// </summary>
    public static ReelOverlays Create(ReelOptions o, IReadOnlyList<ReelClip> clips)
    {
        var (w, h) = ReelComposer.GetOutputSize(o.Format);
        var overlays = new ReelOverlays(w, h);
        // The stored AccentBgr is the normalized colour, not the raw option, so OpenCV drawing
        // matches the rendered cards.
        var accent = PickAccent(o.AccentBgr);
        overlays.AccentBgr = new Scalar(accent.Blue, accent.Green, accent.Red);
        // Chooses dark text on bright accents; for example amber (245,158,11) gives luma 73.3 +
        // 92.7 + 1.3 ≈ 167 > 150, so its pill text is near-black.
        var onAccent = Luma(accent) > 150 ? new SKColor(10, 14, 22) : SKColors.White;
        // For a 1080×1920 output the unit is 1080, so the kid label font is 48.6 px.
        float unit = Math.Min(w, h);

        string name = (o.KidName ?? "").Trim();
        string number = (o.JerseyNumber ?? "").Trim();
        // With number "7" the label is the upper-cased name, two spaces, then "#7"; with no name
        // and no number it is empty and the pill is padding only.
        string label = string.IsNullOrEmpty(number) ? name.ToUpperInvariant() : $"{name.ToUpperInvariant()}  #{number}";

        overlays.KidLabel = RenderPill(label, unit * 0.045f, accent, onAccent);
        overlays.ReplayBadge = RenderPill("SLOW-MO REPLAY", unit * 0.032f, new SKColor(11, 15, 23, 230), accent);
        for (int i = 0; i < clips.Count; i++)
        {
            // Blank captions fall back to a 1-based "PLAY n".
            string text = string.IsNullOrWhiteSpace(clips[i].Caption) ? $"PLAY {i + 1}" : clips[i].Caption.ToUpperInvariant();
            overlays.Captions.Add(RenderPill(text, unit * 0.030f, new SKColor(11, 15, 23, 220), SKColors.White));
        }
        if (o.Watermark)
            overlays.Watermark = RenderPill("Made with ClipMyKid", unit * 0.026f, new SKColor(11, 15, 23, 170), new SKColor(255, 255, 255, 235));

        // One flag gates both cards; the end card reuses the pill label as its tag.
        if (o.TitleCard)
        {
            overlays.TitleCard = RenderTitleCard(w, h, o, name, number, accent);
            overlays.EndCard = RenderEndCard(w, h, label, accent);
        }
        return overlays;
    }

    // ----- color -----

    /// <summary>Normalize the source accent so title text stays legible on a dark background.</summary>
    private static SKColor PickAccent(double[] bgr)
    {
        // A missing channel falls back to the matching channel of the default accent; clamping
        // before the byte cast prevents wraparound, and fractions are truncated.
        byte b = (byte)Math.Clamp(bgr.Length > 0 ? bgr[0] : 129, 0, 255);
        byte g = (byte)Math.Clamp(bgr.Length > 1 ? bgr[1] : 185, 0, 255);
        byte r = (byte)Math.Clamp(bgr.Length > 2 ? bgr[2] : 16, 0, 255);
        int max = Math.Max(r, Math.Max(g, b));
        int min = Math.Min(r, Math.Min(g, b));
        // Dull input is replaced: (40,40,40) fails max < 70, and (120,100,100) fails the spread
        // test because 120 − 100 = 20 < 45.
        if (max < 70 || max - min < 45) return new SKColor(245, 158, 11); // too dark/gray → amber
        if (max < 170)
        {
            // Scales so the brightest channel reaches 190; for RGB (20,120,60), k = 1.583 and the
            // result is (31,190,95).
            double k = 190.0 / max; // lift to a legible luminance
            return new SKColor((byte)Math.Min(255, r * k), (byte)Math.Min(255, g * k), (byte)Math.Min(255, b * k));
        }
        return new SKColor(r, g, b);
    }

    /// <summary>
    /// Rec. 601 luma weights on 0–255 channels.
    /// </summary>
    private static double Luma(SKColor c) => 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;

    // ----- typography -----

    private static SKTypeface Face(SKFontStyleWeight weight)
    {
        // The lookup and the insert share one lock, so concurrent callers for the same weight end
        // up with one cached typeface.
        lock (TypefaceCache)
        {
            if (TypefaceCache.TryGetValue((int)weight, out var cached)) return cached;
            var style = new SKFontStyle(weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            SKTypeface? typeface = null;
            foreach (var family in FontFamilies)
            {
                typeface = SKFontManager.Default.MatchFamily(family, style);
                if (typeface != null) break;
            }
            // If no listed family matches, it tries the system default family for the style and
            // then SkiaSharp's default typeface.
            typeface ??= SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
            TypefaceCache[(int)weight] = typeface;
            return typeface;
        }
    }

    /// <summary>
    /// Owns its SKFont, which is freed on Dispose; Width is re-measured on every access, and Ascent
    /// is the positive distance from the top of the line to the baseline.
    /// </summary>
    private sealed class TextRun : IDisposable
    {
        public required string Text { get; init; }
        public required SKFont Font { get; init; }
        public required SKColor Color { get; init; }
        public float Width => Font.MeasureText(Text);
        public float Ascent => -Font.Metrics.Ascent;
        public float Height => Font.Metrics.Descent - Font.Metrics.Ascent;
        public void Dispose() => Font.Dispose();
    }

    private static TextRun MakeText(string text, float size, SKColor color, SKFontStyleWeight weight)
    {
        // The 6 px floor keeps very small outputs from producing unusably tiny fonts.
        var font = new SKFont(Face(weight), Math.Max(6, size)) { Subpixel = true, Edging = SKFontEdging.Antialias };
        return new TextRun { Text = text, Font = font, Color = color };
    }

    private static TextRun FitText(string text, float size, float maxWidth, SKColor color, SKFontStyleWeight weight)
    {
        var run = MakeText(text, size, color, weight);
        // Shrinks by 8% per step until the text fits or the size reaches 10 px, so very long text
        // can still exceed maxWidth. For example, a 100 px run measuring 1000 against a limit of
        // 860 steps to 92 and then 84.6 px, about 846 wide.
        while (run.Width > maxWidth && size > 10f)
        {
            size *= 0.92f;
            // Each replaced run is disposed so its font is released.
            run.Dispose();
            run = MakeText(text, size, color, weight);
        }
        return run;
    }

    private static void DrawRun(SKCanvas c, TextRun t, float x, float top, SKColor? colorOverride = null)
    {
        using var paint = new SKPaint { Color = colorOverride ?? t.Color, IsAntialias = true };
        // DrawText takes a baseline, so adding the ascent turns the top-aligned coordinate into
        // one.
        c.DrawText(t.Text, x, top + t.Ascent, SKTextAlign.Left, t.Font, paint);
    }

    private static void DrawCentered(SKCanvas c, TextRun t, float cx, float top, bool shadow = true)
    {
        float x = cx - t.Width / 2f;
        // The translucent shadow is offset (3,4) and drawn first so the main text covers it.
        if (shadow) DrawRun(c, t, x + 3f, top + 4f, new SKColor(0, 0, 0, 140));
        DrawRun(c, t, x, top);
    }

    // ----- rendering -----

    private static Mat RenderToMat(int w, int h, Action<SKCanvas> draw)
    {
        // Forces at least 1×1, so an empty measurement still yields a valid bitmap and Mat.
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
            canvas.Flush();
        }
        // SKBitmap (Bgra8888, premultiplied) has the same byte layout as OpenCV CV_8UC4 BGRA.
        var mat = new Mat(h, w, MatType.CV_8UC4);
        int rowBytes = bitmap.RowBytes;
        nint pixels = bitmap.GetPixels();
        var row = new byte[w * 4];
        // Copies row by row through a managed buffer because the bitmap's RowBytes and the Mat's
        // step may both differ from w*4; only the w*4 pixel bytes of each row are moved.
        for (int y = 0; y < h; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(pixels + y * rowBytes, row, 0, row.Length);
            System.Runtime.InteropServices.Marshal.Copy(row, 0, mat.Data + (int)(y * mat.Step()), row.Length);
        }
        return mat;
    }

    private static Mat RenderPill(string text, float fontSize, SKColor bg, SKColor fg)
    {
        using var t = MakeText(text, fontSize, fg, SKFontStyleWeight.Black);
        float padX = fontSize * 0.75f;
        float padY = fontSize * 0.32f;
        // The extra 2 px leave a 1 px margin on each side, so the stroked outline around the inset
        // rect is not clipped.
        int w = (int)Math.Ceiling(t.Width + padX * 2f) + 2;
        int h = (int)Math.Ceiling(t.Height + padY * 2f) + 2;
        return RenderToMat(w, h, c =>
        {
            var rect = new SKRect(1, 1, w - 1, h - 1);
            // A radius of half the rect height gives fully rounded ends.
            float r = (h - 2) / 2f;
            using (var p = new SKPaint { Color = bg, IsAntialias = true }) c.DrawRoundRect(rect, r, r, p);
            using (var p = new SKPaint { Color = new SKColor(255, 255, 255, 90), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f })
                c.DrawRoundRect(rect, r, r, p);
            // The +1 offsets match the 1 px margin around the rect.
            DrawRun(c, t, padX + 1f, padY + 1f);
        });
    }

    /// <summary>
    /// Measures every run first, totals their heights and gaps to centre the block vertically, then
    /// draws top-down with the same runs.
    /// </summary>
    private static Mat RenderTitleCard(int w, int h, ReelOptions o, string name, string number, SKColor accent)
    {
        float unit = Math.Min(w, h);
        float maxW = w * 0.86f;
        using var headline = FitText(string.IsNullOrWhiteSpace(o.Headline) ? "HIGHLIGHTS" : o.Headline.ToUpperInvariant(), unit * 0.042f, maxW, accent, SKFontStyleWeight.Bold);
        using var nameText = FitText(string.IsNullOrWhiteSpace(name) ? "MY KID" : name.ToUpperInvariant(), unit * 0.16f, maxW, SKColors.White, SKFontStyleWeight.Black);
        // The number and game lines are optional; a null run is skipped both in the height total
        // and when drawing.
        using var numText = string.IsNullOrEmpty(number) ? null : FitText("#" + number, unit * 0.22f, maxW, accent, SKFontStyleWeight.Black);
        using var gameText = string.IsNullOrWhiteSpace(o.GameTitle) ? null : FitText(o.GameTitle.Trim(), unit * 0.055f, maxW, new SKColor(241, 245, 249), SKFontStyleWeight.SemiBold);
        // The month name follows the current culture and is then upper-cased.
        using var dateText = FitText(o.GameDate.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture).ToUpperInvariant(), unit * 0.034f, maxW, new SKColor(148, 163, 184), SKFontStyleWeight.SemiBold);

        float gap = unit * 0.02f;
        float total = headline.Height + gap * 2f + nameText.Height + (numText?.Height ?? 0f) * 0.92f
                      + gap * 2f + (gameText != null ? gameText.Height + gap : 0f) + dateText.Height;
        // The draw lambda runs once, synchronously inside RenderToMat, so advancing the captured y
        // there moves the cursor down as each line is drawn.
        float y = (h - total) / 2f;
        float cx = w / 2f;

        return RenderToMat(w, h, c =>
        {
            DrawCentered(c, headline, cx, y, shadow: false);
            y += headline.Height + gap * 0.6f;
            // accent underline
            float lineW = w * 0.22f;
            using (var p = new SKPaint { Color = accent, IsAntialias = true })
                c.DrawRoundRect(new SKRect(cx - lineW / 2f, y, cx + lineW / 2f, y + Math.Max(3f, unit * 0.006f)), 2f, 2f, p);
            y += gap * 1.4f;

            DrawCentered(c, nameText, cx, y);
            // Advancing only 95% of the name height and lifting the number 6% pulls the two into a
            // tight block.
            y += nameText.Height * 0.95f;
            if (numText != null)
            {
                DrawCentered(c, numText, cx, y - numText.Height * 0.06f);
                y += numText.Height * 0.92f;
            }
            y += gap * 2f;
            if (gameText != null)
            {
                DrawCentered(c, gameText, cx, y);
                y += gameText.Height + gap;
            }
            DrawCentered(c, dateText, cx, y, shadow: false);
        });
    }

    private static Mat RenderEndCard(int w, int h, string tag, SKColor accent)
    {
        float unit = Math.Min(w, h);
        using var tagText = FitText(tag, unit * 0.085f, w * 0.86f, SKColors.White, SKFontStyleWeight.Black);
        using var made = MakeText("Made with ClipMyKid", unit * 0.030f, new SKColor(148, 163, 184), SKFontStyleWeight.SemiBold);
        return RenderToMat(w, h, c =>
        {
            // Places the tag's bottom edge on the vertical centre, with the underline and credit
            // line just below it.
            float y = h / 2f - tagText.Height;
            DrawCentered(c, tagText, w / 2f, y);
            // accent underline
            float lineW = w * 0.18f;
            float ly = y + tagText.Height + unit * 0.015f;
            using (var p = new SKPaint { Color = accent, IsAntialias = true })
                c.DrawRoundRect(new SKRect(w / 2f - lineW / 2f, ly, w / 2f + lineW / 2f, ly + Math.Max(3f, unit * 0.006f)), 2f, 2f, p);
            DrawCentered(c, made, w / 2f, y + tagText.Height + unit * 0.05f, shadow: false);
        });
    }

    /// <summary>
    /// Frees every Mat this instance created and empties Captions; the shared typefaces stay
    /// cached.
    /// </summary>
    public void Dispose()
    {
        TitleCard?.Dispose();
        EndCard?.Dispose();
        KidLabel?.Dispose();
        ReplayBadge?.Dispose();
        Watermark?.Dispose();
        foreach (var c in Captions) c.Dispose();
        Captions.Clear();
    }
}
