namespace ClipMyKid.Models;

/// <summary>Output frame of a reel: 720x1280, 960x960 or 1280x720.</summary>
public enum ReelFormat
{
    Vertical916,
    Square11,
    Landscape
}

/// <summary>What the reel renderer is asked to make.</summary>
public sealed class ReelOptions
{
    public ReelFormat Format { get; set; } = ReelFormat.Vertical916;
    public bool TitleCard { get; set; }
    public bool KidSpotlight { get; set; }
    public bool SlowMoReplay { get; set; }
    public bool SmoothFades { get; set; }
    public string? MusicPath { get; set; }
    public string? KidName { get; set; }
    public string? JerseyNumber { get; set; }
    public string? GameTitle { get; set; }
    public DateTime GameDate { get; set; } = DateTime.Today;
    public string? Headline { get; set; }
    /// <summary>Accent colour, BGR; missing channels fall back to the default accent.</summary>
    public double[] AccentBgr { get; set; } = [];
    public bool Watermark { get; set; }
}

/// <summary>One play to cut into a reel.</summary>
public sealed class ReelClip
{
    public string SourcePath { get; set; } = "";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double PeakSeconds { get; set; }
    public List<TrackPoint> Track { get; set; } = new();
    public string? Caption { get; set; }
}
