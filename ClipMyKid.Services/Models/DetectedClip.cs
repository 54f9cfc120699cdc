using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ClipMyKid.Models;

/// <summary>One play found in (or bookmarked on) the current game video.</summary>
public sealed class DetectedClip : INotifyPropertyChanged
{
    private bool _isSelectedForExport = true;

    public int ClipNumber { get; set; }
    public string Title { get; set; } = "";
    public string? SourceVideoPath { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double PeakTimestampSeconds { get; set; }
    public int PeakFrameIndex { get; set; }
    public double PeakConfidence { get; set; }
    public bool HasOcrConfirmation { get; set; }
    public bool HasHighAction { get; set; }
    public string TriggerSummary { get; set; } = "";
    public byte[]? ThumbnailJpeg { get; set; }
    public List<TrackPoint> Track { get; set; } = new();
    /// <summary>Id of the season-library clip this play was saved as, if any.</summary>
    public string? LibraryClipId { get; set; }

    /// <summary>Plays start ticked for export.</summary>
    public bool IsSelectedForExport
    {
        get => _isSelectedForExport;
        set
        {
            if (_isSelectedForExport == value) return;
            _isSelectedForExport = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectedForExport)));
        }
    }

    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    public string DurationFormatted => $"{DurationSeconds:0.0}s";
    public string TimeRangeFormatted => $"{FormatTime(StartSeconds)} – {FormatTime(EndSeconds)}";

    private bool IsBookmark => TriggerSummary == "Parent bookmark";

    /// <summary>What kind of play this is, for the clip card's badge.</summary>
    public string KindLabel =>
        IsBookmark ? "BOOKMARK" : HasOcrConfirmation ? "NUMBER" : HasHighAction ? "ACTION" : "VISUAL";

    /// <summary>The card's accent, as the HUD colours it: gold for a number read (a parent's
    /// bookmark counts as confirmed), emerald for ball action, sky for a visual track.</summary>
    public string AccentHex =>
        IsBookmark || HasOcrConfirmation ? "#F59E0B" : HasHighAction ? "#10B981" : "#38BDF8";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>m:ss.f, or h:mm:ss.f from an hour on; negative times show as 0.</summary>
    public static string FormatTime(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
    }
}

/// <summary>The kid's box at one moment of a play, in source-video pixels.</summary>
public sealed class TrackPoint
{
    public double T { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public double Confidence { get; set; }

    [JsonIgnore] public double CenterX => X + (W / 2.0);
    [JsonIgnore] public double CenterY => Y + (H / 2.0);
}
