/*
 * Presents one saved clip of a game as a list row. The constructor computes the title, time text,
 * trigger text and thumbnail once, while the favorite flag writes through to the clip, notifies
 * bindings and calls the supplied save action.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using ClipMyKid.Models;
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

/// <summary>One detected play (video slice) in the current game.</summary>
public sealed class PlayRow : INotifyPropertyChanged
{
    private readonly Action _save;

    public PlayRow(GameRecord game, SavedClip clip, int number, Action save)
    {
        Game = game;
        Clip = clip;
        _save = save;
        Title = $"Play {number}";
        var partIndex = game.VideoParts.FindIndex(p => string.Equals(p, clip.SourcePath, StringComparison.OrdinalIgnoreCase));
        // The video label appears only when the game has several parts and the clip's source path
        // matches one, ignoring case; a match at index 1 shows "Video 2".
        var partLabel = game.VideoParts.Count > 1 && partIndex >= 0 ? $"Video {partIndex + 1}  " : "";
        TimeText = $"{partLabel}{DetectedClip.FormatTime(clip.StartSeconds)} – {DetectedClip.FormatTime(clip.EndSeconds)}  ({clip.DurationSeconds:0.0}s)";
        // PeakConfidence is scaled by 100 and rounded, so 0.876 shows as 88%.
        Trigger = $"{clip.Trigger}  •  {Math.Round(clip.PeakConfidence * 100)}%";
        Thumbnail = FrameBitmaps.Decode(SeasonLibraryStore.LoadThumbnail(clip.ThumbnailFile));
    }

    public GameRecord Game { get; }
    public SavedClip Clip { get; }
    public string Title { get; }
    public string TimeText { get; }
    public string Trigger { get; }
    public Bitmap? Thumbnail { get; }

    public bool IsFavorite
    {
        get => Clip.IsFavorite;
        set
        {
            // Setting the same value returns early, skipping both the notification and the save.
            if (Clip.IsFavorite == value) return;
            Clip.IsFavorite = value;
            OnPropertyChanged();
            _save();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
