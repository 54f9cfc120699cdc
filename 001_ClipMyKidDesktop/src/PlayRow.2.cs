using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ClipMyKid.Models;
using ClipMyKid.Services;
using Avalonia.Media.Imaging;

namespace ClipMyKid.Desktop
{
public sealed class PlayRow : INotifyPropertyChanged
{
    private readonly Action _save;
    public PlayRow(GameRecord game, SavedClip clip, int number, Action save)
    {
        Game = game; Clip = clip; _save = save; Title = $"Play {number}";
        int partIndex = game.VideoParts.FindIndex(p => string.Equals(p, clip.SourcePath, StringComparison.OrdinalIgnoreCase));
        // The video label only shows when a game has several parts and the clip's source path
        // matches one of them, ignoring case.
        string part = game.VideoParts.Count > 1 && partIndex >= 0 ? $"Video {partIndex + 1}  " : "";
        TimeText = $"{part}{DetectedClip.FormatTime(clip.StartSeconds)} – {DetectedClip.FormatTime(clip.EndSeconds)}  ({clip.DurationSeconds:0.0}s)";
        // Confidence is a fraction, so 0.874 shows as 87%.
        Trigger = $"{clip.Trigger}  •  {Math.Round(clip.PeakConfidence * 100)}%";
        Thumbnail = FrameBitmaps.Decode(SeasonLibraryStore.LoadThumbnail(clip.ThumbnailFile));
    }
    public GameRecord Game { get; }
    public SavedClip Clip { get; }
    public string Title { get; }
    public string TimeText { get; }
    public string Trigger { get; }
    public Bitmap Thumbnail { get; }
    public bool IsFavorite
    {
        get => Clip.IsFavorite;
        // Setting the same value does nothing, so no change event fires and nothing is saved;
        // otherwise the change is saved right away.
        set { if (Clip.IsFavorite == value) return; Clip.IsFavorite = value; OnPropertyChanged(); _save(); }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
}
