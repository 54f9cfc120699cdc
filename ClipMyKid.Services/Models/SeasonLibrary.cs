using System.Text.Json.Serialization;

namespace ClipMyKid.Models;

/// <summary>The whole season library, saved as one JSON file by SeasonLibraryStore.</summary>
public sealed class SeasonLibrary
{
    public List<KidRecord> Kids { get; set; } = new();
    public List<GameRecord> Games { get; set; } = new();
}

public sealed class KidRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string JerseyNumber { get; set; } = "";
    /// <summary>Kit colour as four values, the last always 0.</summary>
    public double[] JerseyBgr { get; set; } = [];
    public double[] JerseyHsv { get; set; } = [];
    public SportType Sport { get; set; }
    public NumberPolarity Polarity { get; set; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(JerseyNumber) ? Name : $"{Name} #{JerseyNumber}";
}

/// <summary>One game of one kid; it may span several video files (VideoParts).</summary>
public sealed class GameRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string KidId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public SportType Sport { get; set; }
    public List<string> VideoParts { get; set; } = new();
    public List<SavedClip> Clips { get; set; } = new();

    [JsonIgnore]
    public string DisplayName => $"{Title} — {Date:MMM d, yyyy}";

    [JsonIgnore]
    public string Summary =>
        $"{Clips.Count} plays  •  {Clips.Count(c => c.IsFavorite)} ★  •  {Clips.Sum(c => c.DurationSeconds):0}s";
}

/// <summary>A play kept in the season library, with its thumbnail stored beside the JSON.</summary>
public sealed class SavedClip
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = "";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double PeakSeconds { get; set; }
    public double PeakConfidence { get; set; }
    public bool HasOcr { get; set; }
    public bool HasAction { get; set; }
    public string Trigger { get; set; } = "";
    public List<TrackPoint> Track { get; set; } = new();
    public string? ThumbnailFile { get; set; }
    public bool IsFavorite { get; set; }

    [JsonIgnore]
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
}
