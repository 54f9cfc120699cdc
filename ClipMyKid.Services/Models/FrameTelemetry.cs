using OpenCvSharp;

namespace ClipMyKid.Models;

/// <summary>What the scan found on one analysed frame; boxes are in source-video pixels.</summary>
public sealed class FrameTelemetry
{
    public int FrameIndex { get; set; }
    public double TimestampSeconds { get; set; }
    public double CombinedConfidence { get; set; }
    public double OcrConfidence { get; set; }
    public double ColorConfidence { get; set; }
    public double TrajectoryConfidence { get; set; }
    public double ActionIntensity { get; set; }
    public Rect? TargetBox { get; set; }
    public string? OcrMatchedText { get; set; }
    public string PrimaryReason { get; set; } = "";
    public List<CandidateBoxInfo> AllCandidates { get; } = new();
}

/// <summary>One scored athlete box on a frame; the best one is the primary target.</summary>
public sealed class CandidateBoxInfo
{
    public Rect BoundingBox { get; set; }
    public double TotalConfidence { get; set; }
    public double OcrScore { get; set; }
    public double ColorMatchScore { get; set; }
    public double VisualTrackScore { get; set; }
    public double ActionScore { get; set; }
    public string? RecognizedDigits { get; set; }
    public bool IsPrimaryTarget { get; set; }
}
