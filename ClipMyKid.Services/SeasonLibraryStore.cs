/*
 * Persists the season library as indented JSON in a per-user application data folder and stores
 * clip thumbnails as JPEG files beside it. Load and Save share one lock so they do not interleave
 * within the process. The Upsert methods change only the in-memory library, which the caller must
 * pass to Save to persist.
 */
using System.Linq;
using System.Text.Json;
using ClipMyKid.Models;

namespace ClipMyKid.Services;

public static class SeasonLibraryStore
{
    /// <summary>
    /// Falls back to UserProfile/.local/share, or to the temp folder when the home path is not
    /// rooted either.
    /// </summary>
    private static string AppDataRoot()
    {
        var preferred = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (Path.IsPathRooted(preferred)) return preferred;
        // iOS sandbox reports LocalApplicationData as a non-rooted placeholder — always resolve
        // against the real home directory so we can write the library and thumbnails in-process.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var root = Path.IsPathRooted(home) ? home : Path.GetTempPath();
        return Path.Combine(root, ".local", "share");
    }

    /// <summary>
    /// Computed once when the class is first used, so the root stays fixed afterward.
    /// </summary>
    public static string Folder { get; } =
        Path.Combine(AppDataRoot(), "ClipMyKid", "Season");

    public static string ThumbnailFolder => Path.Combine(Folder, "thumbs");
    private static string LibraryPath => Path.Combine(Folder, "library.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Sync = new();

    public static SeasonLibrary Load()
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(LibraryPath))
                {
                    var json = File.ReadAllText(LibraryPath);
                    // A file that parses to null falls through to the new empty library returned
                    // below.
                    var lib = JsonSerializer.Deserialize<SeasonLibrary>(json, JsonOptions);
                    if (lib != null) return lib;
                }
            }
            catch
            {
                try
                {
                    // A file that cannot be read or parsed is copied aside with a timestamp suffix
                    // before an empty library is returned, so a later Save does not destroy the
                    // only copy; a failure of the copy itself is ignored.
                    File.Copy(LibraryPath, LibraryPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), overwrite: true);
                }
                catch
                {
                }
            }
        }

        return new SeasonLibrary();
    }

    public static void Save(SeasonLibrary library)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(Folder);
            var tmp = LibraryPath + ".tmp";
            // Writing to a .tmp file and then moving it over the library means a failed write
            // leaves the previous library.json untouched; exceptions from Save are not caught.
            File.WriteAllText(tmp, JsonSerializer.Serialize(library, JsonOptions));
            File.Move(tmp, LibraryPath, overwrite: true);
        }
    }

    public static string? SaveThumbnail(byte[]? jpeg, string clipId)
    {
        if (jpeg is null || jpeg.Length == 0) return null;
        try
        {
            Directory.CreateDirectory(ThumbnailFolder);
            // A thumbnail for the same clipId replaces the earlier file, and any I/O failure
            // returns null instead of throwing.
            var path = Path.Combine(ThumbnailFolder, clipId + ".jpg");
            File.WriteAllBytes(path, jpeg);
            return path;
        }
        catch
        {
            return null;
        }
    }

    public static byte[]? LoadThumbnail(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            return File.ReadAllBytes(path);
        }
        catch
        {
            return null;
        }
    }

    public static KidRecord UpsertKid(SeasonLibrary lib, PlayerProfile p)
    {
        // Kids match on trimmed name and trimmed jersey number, ignoring case, so entries
        // differing only in case or surrounding spaces update the same record.
        var kid = lib.Kids.FirstOrDefault(k =>
            string.Equals(k.Name.Trim(), p.PlayerName.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(k.JerseyNumber.Trim(), p.JerseyNumber.Trim(), StringComparison.OrdinalIgnoreCase));

        if (kid is null)
        {
            kid = new KidRecord();
            lib.Kids.Add(kid);
        }

        kid.Name = p.PlayerName.Trim();
        kid.JerseyNumber = p.JerseyNumber.Trim();
        // Colors are stored as four-element arrays with the fourth channel fixed at 0.
        kid.JerseyBgr = [p.JerseyColorBgr.Val0, p.JerseyColorBgr.Val1, p.JerseyColorBgr.Val2, 0];
        kid.JerseyHsv = [p.JerseyColorHsv.Val0, p.JerseyColorHsv.Val1, p.JerseyColorHsv.Val2, 0];
        kid.Sport = p.Sport;
        kid.Polarity = p.Polarity;
        return kid;
    }

    public static GameRecord UpsertGame(SeasonLibrary lib, KidRecord kid, string title, DateTime date, SportType sport)
    {
        // A blank or whitespace title becomes "Game".
        title = string.IsNullOrWhiteSpace(title) ? "Game" : title.Trim();
        // Games match on kid, calendar date with time ignored, and trimmed title ignoring case; an
        // existing match is returned unchanged, so a different sport argument does not update it.
        var game = lib.Games.FirstOrDefault(g =>
            g.KidId == kid.Id && g.Date.Date == date.Date &&
                   string.Equals(g.Title.Trim(), title, StringComparison.OrdinalIgnoreCase));

        if (game is null)
        {
            game = new GameRecord { KidId = kid.Id, Title = title, Date = date.Date, Sport = sport };
            lib.Games.Add(game);
        }
        return game;
    }
}
