/*
 * Draws a timeline of detected clips and per-frame confidence over a set duration, and maps a
 * horizontal pixel position back to a time. Render turns time into x by dividing by the duration
 * and scaling to the control width. It turns confidence into y through YFor, so the waveform, lock
 * dots and threshold line share one vertical scale. Layers are drawn in order (grid, clip bands,
 * waveform, dots, threshold, playhead), so later ones sit on top.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ClipMyKid.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipMyKid.Desktop;

public sealed class TimelineControl : Control
{
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.FromRgb(24, 34, 52));
    private static readonly IBrush BandFill = new SolidColorBrush(Color.FromArgb(68, 16, 185, 129));
    private static readonly IPen BandPen = new Pen(new SolidColorBrush(Color.FromRgb(16, 185, 129)), 1.5);
    private static readonly IPen GridPen = new Pen(GridBrush);
    private static readonly IPen WavePen = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 2, lineJoin: PenLineJoin.Round);
    private static readonly IBrush LockDot = new SolidColorBrush(Color.FromRgb(245, 158, 11));
    private static readonly IPen ThresholdPen = new Pen(new SolidColorBrush(Color.FromArgb(165, 245, 158, 11)), 1.2, new DashStyle(new[] { 4.0, 4.0 }, 0));
    private static readonly IPen PlayheadPen = new Pen(Brushes.White, 2.2);
    private static readonly IBrush PlayheadCap = new SolidColorBrush(Color.FromRgb(16, 185, 129));

    public IReadOnlyList<DetectedClip> Clips { get; set; } = Array.Empty<DetectedClip>();
    public IReadOnlyList<FrameTelemetry> Telemetry { get; set; } = Array.Empty<FrameTelemetry>();
    public double PlayheadSeconds { get; set; }
    public double DurationSeconds { get; set; } = 30;
    public double Threshold { get; set; } = 0.54;

    public TimelineControl()
    {
        ClipToBounds = true;
    }

    /// <summary>
    /// Returns 0 when the control is one pixel wide or less. Otherwise x/width is clamped to 0..1,
    /// so on a 400-pixel control with 30 seconds, x=200 gives 15 and x=-50 gives 0. Unlike Render,
    /// it uses DurationSeconds without the one-second minimum.
    /// </summary>
    public double TimeAt(double x)
    {
        if (Bounds.Width <= 1)
        {
            return 0;
        }

        return Math.Clamp(x / Bounds.Width, 0, 1) * DurationSeconds;
    }

    public override void Render(DrawingContext ctx)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Nothing is drawn when either side is 10 pixels or less.
        if (width <= 10 || height <= 10)
        {
            return;
        }

        // A floor of one second keeps the divisions below from dividing by zero or by a negative
        // duration.
        var safeDuration = Math.Max(1, DurationSeconds);
        ctx.FillRectangle(Brushes.Transparent, new Rect(0, 0, width, height));

        // Draws three horizontal lines at quarter, half and three-quarter height.
        for (var i = 1; i <= 3; i++)
        {
            var y = height * (i / 4.0);
            ctx.DrawLine(GridPen, new Point(0, y), new Point(width, y));
        }

        foreach (var clip in Clips)
        {
            var x0 = clip.StartSeconds / safeDuration * width;
            var x1 = clip.EndSeconds / safeDuration * width;
            // Each band spans the full height and is at least 4 pixels wide, so a zero-length clip
            // still shows.
            ctx.DrawRectangle(BandFill, BandPen, new Rect(x0, 0, Math.Max(4, x1 - x0), height), 3, 3);
        }

        // A line needs two points, so a single frame draws neither the waveform nor the dots.
        if (Telemetry.Count > 1)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                var first = true;
                foreach (var frame in Telemetry)
                {
                    var point = new Point(frame.TimestampSeconds / safeDuration * width, YFor(frame.CombinedConfidence, height));
                    if (first)
                    {
                        // The first frame starts an open, unfilled figure, and each later frame
                        // adds a segment in list order.
                        context.BeginFigure(point, false);
                        first = false;
                    }
                    else
                    {
                        context.LineTo(point);
                    }
                }

                context.EndFigure(false);
            }

            ctx.DrawGeometry(null, WavePen, geometry);

            // Each frame whose OcrConfidence is at least 0.62 gets a 3-pixel dot on the waveform
            // at its combined confidence.
            foreach (var frame in Telemetry.Where(f => f.OcrConfidence >= 0.62))
            {
                ctx.DrawEllipse(LockDot, null, new Point(frame.TimestampSeconds / safeDuration * width, YFor(frame.CombinedConfidence, height)), 3, 3);
            }
        }

        var thresholdY = YFor(Threshold, height);
        ctx.DrawLine(ThresholdPen, new Point(0, thresholdY), new Point(width, thresholdY));

        // Clamped so that a playhead before zero or past the duration stays at an edge.
        var playheadX = Math.Clamp(PlayheadSeconds / safeDuration * width, 0, width);
        ctx.DrawLine(PlayheadPen, new Point(playheadX, 0), new Point(playheadX, height));
        var cap = new StreamGeometry();
        using (var c = cap.Open())
        {
            // A filled downward triangle, 12 pixels wide and 8 tall, sits on top of the playhead.
            c.BeginFigure(new Point(playheadX - 6, 0), true);
            c.LineTo(new Point(playheadX + 6, 0), true);
            c.LineTo(new Point(playheadX, 8), true);
            c.EndFigure(true);
        }
        ctx.DrawGeometry(PlayheadCap, null, cap);
    }

    /// <summary>
    /// Clamps confidence to 0..1 and leaves 5 pixels of margin at top and bottom. For h=100, 0
    /// gives 95, 0.5 gives 50 and 1 gives 5.
    /// </summary>
    private static double YFor(double confidence, double h)
    {
        return h - Math.Clamp(confidence, 0, 1) * (h - 10) - 5;
    }
}
