/*
 * Init-only snapshot of a scan's progress, with frame position, timing, throughput, a
 * remaining-time estimate, the latest telemetry and optional encoded preview images.
 */
namespace ClipMyKid.Services;

public sealed class ScanProgressReport
{
    public double ProgressPercent { get; init; }
    public int CurrentFrame { get; init; }
    public int TotalFrames { get; init; }
    public double CurrentTimeSeconds { get; init; }
    public double ProcessingFps { get; init; }
    public double EtaSeconds { get; init; }
    public Models.FrameTelemetry? LatestTelemetry { get; init; }
    /// <summary>
    /// Both preview images are nullable and are null when not set.
    /// </summary>
    public byte[]? AnnotatedFramePreviewJpeg { get; init; }
    public byte[]? TorsoOcrCropPreviewPng { get; init; }
}
