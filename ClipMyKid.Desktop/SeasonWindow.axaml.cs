/*
 * Loads the season library from SeasonLibraryStore and shows three linked lists: kids by name, the
 * selected kid's games newest first, then the selected game's plays. Each refresh feeds the next
 * and keeps the previous selection by Id. Play edits made through PlayRow are saved by a callback
 * that also refreshes the reel hint. The top-N slider and favorites checkbox drive
 * PickSeasonPlays, which both the hint and the reel builder call, so the hint describes the plays
 * that get rendered. Opening a game and building a reel go through the owning MainWindow and
 * return early without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClipMyKid.Models;
using ClipMyKid.Services;

namespace ClipMyKid.Desktop;

/// <summary>Browse saved games + kids, and build a season highlight reel from your best plays.</summary>
public partial class SeasonWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used; kid preselection by the main window's
    /// current name is then skipped too.
    /// </summary>
    private readonly MainWindow? _main;
    private SeasonLibrary _library = new();

    public SeasonWindow() : this(null) { }

    public SeasonWindow(MainWindow? main)
    {
        InitializeComponent();
        _main = main;
        // Reload waits for Loaded, and a load failure is shown in a dialog instead of escaping the
        // event handler.
        Loaded += async (_, _) =>
        {
            try { Reload(); }
            catch (Exception ex) { await MessageDialog.InfoAsync(this, "Season Library", ex.Message); }
        };
    }

    private void Reload()
    {
        _library = SeasonLibraryStore.Load();
        var kids = _library.Kids.OrderBy(k => k.Name).ToList();
        // Read before ItemsSource is replaced. Selection falls back from the same Id, to the main
        // window's current kid by case-insensitive name, to the first kid alphabetically, and is
        // null when there are no kids.
        var previousId = (CmbKids.SelectedItem as KidRecord)?.Id;
        CmbKids.ItemsSource = kids;
        CmbKids.SelectedItem = kids.FirstOrDefault(k => k.Id == previousId)
                               ?? kids.FirstOrDefault(k => string.Equals(k.Name, _main?.CurrentKidName, StringComparison.OrdinalIgnoreCase))
                               ?? kids.FirstOrDefault();
        RefreshGames();
    }

    private KidRecord? SelectedKid => CmbKids.SelectedItem as KidRecord;

    private List<GameRecord> GamesForKid(KidRecord? kid)
    {
        if (kid is null) return new List<GameRecord>();
        // Newest games first, and games on the same date are ordered by title.
        return _library.Games.Where(g => g.KidId == kid.Id)
                              .OrderByDescending(g => g.Date).ThenBy(g => g.Title)
                              .ToList();
    }

    private void RefreshGames()
    {
        var kid = SelectedKid;
        var games = GamesForKid(kid);
        // Same keep-selection-by-Id pattern as the kid list, falling back to the newest game.
        var selectedId = (LstGames.SelectedItem as GameRecord)?.Id;
        LstGames.ItemsSource = games;
        LstGames.SelectedItem = games.FirstOrDefault(g => g.Id == selectedId) ?? games.FirstOrDefault();
        TxtNoGames.IsVisible = games.Count == 0;

        // Stats cover every game of the kid, not just the selected one. For example, two games
        // with 3 and 2 clips of 8s each give 5 plays and 40s, shown as 0.7 min.
        int totalClips = games.Sum(g => g.Clips.Count);
        double totalSeconds = games.Sum(g => g.Clips.Sum(c => c.DurationSeconds));
        int favorites = games.Sum(g => g.Clips.Count(c => c.IsFavorite));

        TxtSeasonStats.Text = kid is null
            ? "Save a scanned game to start your season."
            : $"{kid.DisplayName}  •  {games.Count} games  •  {totalClips} plays  •  {favorites} favorites  •  {totalSeconds / 60.0:0.0} min of highlights";

        RefreshPlays();
        UpdateHint();
    }

    private void RefreshPlays()
    {
        var game = LstGames.SelectedItem as GameRecord;
        if (game is null) { LstPlays.ItemsSource = null; TxtPlaysHeader.Text = "PLAYS"; return; }

        // The counter advances inside the lambda as ToList enumerates, so rows are numbered 1, 2,
        // 3 in clip order.
        var index = 1;
        LstPlays.ItemsSource = game.Clips.Select(c => new PlayRow(game, c, index++, SaveQuietly)).ToList();
        TxtPlaysHeader.Text = $"PLAYS — {game.Title.ToUpperInvariant()}";
    }

    private void SaveQuietly()
    {
        // Save errors are swallowed: in-memory edits stay and the hint is still refreshed.
        try { SeasonLibraryStore.Save(_library); } catch { }
        UpdateHint();
    }

    private void UpdateHint()
    {
        var plays = PickSeasonPlays();
        TxtSeasonReelHint.Text = plays.Count == 0
            ? "No plays to use yet."
            : $"{plays.Count} plays from {plays.Select(p => p.Game.Id).Distinct().Count()} games • about {Math.Round(plays.Sum(p => p.Clip.DurationSeconds) * 1.6)}s with replays.";
    }

    private void CmbKids_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshGames();
    private void LstGames_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPlays();

    private void SliderTopN_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Guards against the event arriving before the named controls are set. IsLoaded holds back
        // the hint until the window has loaded.
        if (TxtTopN is null) return;
        TxtTopN.Text = ((int)e.NewValue).ToString();
        if (IsLoaded) UpdateHint();
    }

    private void ChkFavoritesOnly_Changed(object? sender, RoutedEventArgs e) { if (IsLoaded) UpdateHint(); }

    private async void BtnOpenGame_Click(object? sender, RoutedEventArgs e)
    {
        if (LstGames.SelectedItem is not GameRecord game || _main is null) return;
        // Prefer the selected play's source; else first existing part.
        var target = (LstPlays.SelectedItem as PlayRow)?.Clip.SourcePath
                     ?? game.VideoParts.FirstOrDefault(File.Exists);
        // A selected play's path is used as is. Only the fallback video parts are checked for
        // existence.
        if (target is null)
        {
            await MessageDialog.InfoAsync(this, "Video Missing", "This game's video files were moved or deleted.");
            return;
        }
        _main.OpenSavedGame(game, SelectedKid, target);
    }

    private async void BtnDeleteGame_Click(object? sender, RoutedEventArgs e)
    {
        if (LstGames.SelectedItem is not GameRecord game) return;
        var ok = await MessageDialog.ConfirmAsync(this, "Remove Game",
            $"Remove \"{game.DisplayName}\" and its {game.Clips.Count} saved plays from the season library?\n\nYour video files are NOT deleted.",
            "Remove", "Cancel");
        if (!ok) return;
        // The library is saved before the thumbnails are deleted. A thumbnail that cannot be
        // deleted is left in place and the removal still goes ahead.
        var before = _library.Games.ToList();
        _library.Games.RemoveAll(g => g.Id == game.Id);
        // A failed save puts the game back and keeps its thumbnails, so memory matches the disk.
        try { SeasonLibraryStore.Save(_library); }
        catch (Exception ex)
        {
            _library.Games = before;
            await MessageDialog.InfoAsync(this, "Remove Failed", "Couldn't save the season library:\n" + ex.Message);
            return;
        }
        // Remove this game's thumbnails.
        foreach (var c in game.Clips)
        {
            // Each deletion has its own try, so one locked or missing thumbnail doesn't stop the
            // rest.
            try { if (c.ThumbnailFile is not null && File.Exists(c.ThumbnailFile)) File.Delete(c.ThumbnailFile); } catch { }
        }
        RefreshGames();
    }

    /// <summary>Gathers candidate plays across all games (filterable to favorites) and sorts by priority.</summary>
    private List<(GameRecord Game, SavedClip Clip)> PickSeasonPlays()
    {
        // All plays for this kid, optionally filtered to favorites. Favorites lead, then the best-scored
        // plays; the top N are then put in chronological order.
        var all = GamesForKid(SelectedKid).SelectMany(g => g.Clips.Select(c => (Game: g, Clip: c))).ToList();
        // Null-conditional reads fall back to no favorites filter and 10 plays when the controls
        // aren't available.
        if (ChkFavoritesOnly?.IsChecked == true)
            all = all.Where(x => x.Clip.IsFavorite).ToList();
        var topN = (int)(SliderTopN?.Value ?? 10);

        // Example score: a clip at 0.80 confidence with action and OCR scores 0.88 and beats a
        // plain 0.85 clip. After Take, the plays are re-sorted by game date, then by the clip's
        // source position in VideoParts (-1 when not listed, which sorts first), then by start
        // time.
        return all
            .OrderByDescending(x => x.Clip.IsFavorite)
            .ThenByDescending(x => x.Clip.PeakConfidence + (x.Clip.HasAction ? 0.05 : 0) + (x.Clip.HasOcr ? 0.03 : 0))
            .Take(topN)
            .OrderBy(x => x.Game.Date).ThenBy(x => x.Game.VideoParts.FindIndex(p => string.Equals(p, x.Clip.SourcePath, StringComparison.OrdinalIgnoreCase))) // chronological, game by game
            .ThenBy(x => x.Clip.StartSeconds)
            .ToList();
    }

    private async void BtnBuildSeasonReel_Click(object? sender, RoutedEventArgs e)
    {
        var kid = SelectedKid;
        var plays = PickSeasonPlays();
        // The plays are picked before the owner check, but nothing uses them without an owner.
        if (_main is null) return;
        if (kid is null || plays.Count == 0)
        {
            await MessageDialog.InfoAsync(this, "Season Reel", "No saved plays to build a season reel from yet.");
            return;
        }

        var options = _main.BuildReelOptions();
        options.KidName = kid.Name;
        options.JerseyNumber = kid.JerseyNumber;
        // Only the first three JerseyBgr channels are passed on.
        options.AccentBgr = kid.JerseyBgr.Take(3).ToArray();
        options.Headline = "SEASON HIGHLIGHTS";
        var gameCount = plays.Select(p => p.Game.Id).Distinct().Count();
        // For example, five plays from one game give "5 plays • 1 game".
        options.GameTitle = $"{plays.Count} plays • {gameCount} game{(gameCount == 1 ? "" : "s")}";
        // The reel is dated by the latest game among the chosen plays.
        options.GameDate = plays.Max(p => p.Game.Date);

        var reelClips = plays.Select(p => new ReelClip
        {
            SourcePath = p.Clip.SourcePath, StartSeconds = p.Clip.StartSeconds, EndSeconds = p.Clip.EndSeconds,
            PeakSeconds = p.Clip.PeakSeconds, Track = p.Clip.Track,
            Caption = $"{p.Game.Title} • {p.Game.Date:MMM d}"
        }).ToList();

        // Runs of characters other than word characters, hyphens and hashes become one underscore.
        // For example, "Sam Lee" with jersey 7 gives "Sam_Lee_7".
        var safe = Regex.Replace(kid.Name + "_" + kid.JerseyNumber, @"[^\w\-#]+", "_");
        // The local timestamp to the second keeps repeated builds from overwriting each other
        // unless two builds start in the same second.
        var output = Path.Combine(_main.ExportFolder, $"{safe}_SeasonReel_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");

        // The button stays disabled while rendering and is re-enabled in finally, even if
        // RenderReelAsync throws. A null result skips the prompt.
        BtnBuildSeasonReel.IsEnabled = false;
        try
        {
            var result = await _main.RenderReelAsync(reelClips, options, output, "Season reel: ");
            if (result is not null && await MessageDialog.ConfirmAsync(this, "Season Reel",
                    $"Season reel ready!\n\n{result}\n\nShow it in the folder?", "Show File", "Close"))
                _main.RevealInFileManager(result);
        }
        finally { BtnBuildSeasonReel.IsEnabled = true; }
    }
}
