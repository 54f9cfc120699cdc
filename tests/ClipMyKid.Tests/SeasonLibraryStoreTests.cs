/*
 * Round-trips a season library through SeasonLibraryStore: a kid and a game are upserted, a clip
 * with a saved thumbnail is added, and the library is saved and loaded back. The test then checks
 * the kid and game reuse rules and how an unreadable library file is handled. The named xUnit
 * collection keeps it from running in parallel with other tests in that collection.
 */
using ClipMyKid.Models;
using ClipMyKid.Services;

namespace ClipMyKid.Tests;

[Collection("Season library")]
public class SeasonLibraryStoreTests
{
    [Fact]
    public void SavedKidGameAndPlaysLoadBackFromTheDataFolder()
    {
        // The store folder lies under the temporary root set by TestData's module initializer, so
        // the test writes only there.
        Assert.StartsWith(TestData.Root, SeasonLibraryStore.Folder);
        var lib = new SeasonLibrary();
        var profile = TestData.DemoKid();
        var kid = SeasonLibraryStore.UpsertKid(lib, profile);
        // The title has surrounding spaces and the date has a time of day; after loading, the
        // title is trimmed and the date is the day alone.
        var game = SeasonLibraryStore.UpsertGame(lib, kid, " vs Eagles ", new DateTime(2026, 10, 3, 15, 30, 0), SportType.SoccerPitch);
        var clip = new SavedClip
        {
            SourcePath = "/videos/game.mp4", StartSeconds = 2.0, EndSeconds = 11.0, PeakSeconds = 3.7,
            PeakConfidence = 0.9, HasOcr = true, Trigger = "#12 Jersey OCR Lock", IsFavorite = true,
            Track = [new TrackPoint { T = 3.7, X = 10, Y = 20, W = 30, H = 60, Confidence = 0.9 }]
        };
        clip.ThumbnailFile = SeasonLibraryStore.SaveThumbnail([1, 2, 3], clip.Id);
        game.Clips.Add(clip);
        SeasonLibraryStore.Save(lib);

        var loaded = SeasonLibraryStore.Load();
        var loadedKid = Assert.Single(loaded.Kids);
        Assert.Equal("Leo #12", loadedKid.DisplayName);
        // The fourth entry is 0, the unused fourth channel of the profile's Scalar colour.
        Assert.Equal([210, 95, 25, 0], loadedKid.JerseyBgr);
        var loadedGame = Assert.Single(loaded.Games);
        Assert.Equal((kid.Id, "vs Eagles", new DateTime(2026, 10, 3)), (loadedGame.KidId, loadedGame.Title, loadedGame.Date));
        var loadedClip = Assert.Single(loadedGame.Clips);
        // The duration is the end minus the start: 11.0 − 2.0 = 9.0.
        Assert.Equal(9.0, loadedClip.DurationSeconds);
        Assert.True(loadedClip.IsFavorite);
        // CenterY is Y + H / 2 = 20 + 30 = 50.
        Assert.Equal(50, Assert.Single(loadedClip.Track).CenterY);
        Assert.Equal([1, 2, 3], SeasonLibraryStore.LoadThumbnail(loadedClip.ThumbnailFile));

        // The same kid (name and number, any case) and the same game on the same day are reused.
        profile.PlayerName = " leo ";
        Assert.Same(loadedKid, SeasonLibraryStore.UpsertKid(loaded, profile));
        // The same title in a different case on the same day is reused, even though the sport
        // differs.
        Assert.Same(loadedGame, SeasonLibraryStore.UpsertGame(loaded, loadedKid, "VS EAGLES", new DateTime(2026, 10, 3), SportType.Hockey));
        Assert.NotSame(loadedGame, SeasonLibraryStore.UpsertGame(loaded, loadedKid, "vs Eagles", new DateTime(2026, 10, 4), SportType.SoccerPitch));

        // A library file that can't be parsed is kept aside and an empty library comes back.
        File.WriteAllText(Path.Combine(SeasonLibraryStore.Folder, "library.json"), "{ not json");
        // After the corrupt file, Load returns an empty library and leaves a
        // library.json.corrupt-* file in the folder.
        Assert.Empty(SeasonLibraryStore.Load().Kids);
        Assert.NotEmpty(Directory.GetFiles(SeasonLibraryStore.Folder, "library.json.corrupt-*"));
    }
}
