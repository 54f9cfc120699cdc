/*
 * Checks reel export end to end: the first demo plays become reel clips, ReelOverlays.Create
 * builds overlays from the options and clips, and ReelComposer.RenderAsync writes the reel under
 * the export folder of TestData.Root. The output is then inspected with OpenCV's VideoCapture for
 * size and length, or with ffprobe for its streams. Each test creates its overlays before
 * rendering and disposes them afterwards through using.
 */
using System.Diagnostics;
using ClipMyKid.Models;
using ClipMyKid.Services;
using OpenCvSharp;

namespace ClipMyKid.Tests;

public class ReelExportTests
{
    /// <summary>
    /// Copies the timing, peak and track of the first count demo plays into reel clips; the source
    /// path is taken with ! as non-null.
    /// </summary>
    private static async Task<List<ReelClip>> DemoReelClipsAsync(int count)
    {
        var plays = await TestData.DemoPlaysAsync();
        return plays.Take(count).Select(p => new ReelClip
        {
            SourcePath = p.SourceVideoPath!, StartSeconds = p.StartSeconds, EndSeconds = p.EndSeconds,
            PeakSeconds = p.PeakTimestampSeconds, Track = p.Track
        }).ToList();
    }

    private static string OutPath(string name) => Path.Combine(TestData.Root, "export", name);

    [Fact]
    public async Task PhoneReelWithCardsSpotlightReplayFadesAndWatermarkIsAPlayableMp4()
    {
        var clips = await DemoReelClipsAsync(2);
        var options = new ReelOptions
        {
            Format = ReelFormat.Vertical916, TitleCard = true, KidSpotlight = true, SlowMoReplay = true,
            SmoothFades = true, Watermark = true, KidName = "Leo", JerseyNumber = "12",
            GameTitle = "vs Eagles", AccentBgr = [210, 95, 25]
        };
        using var overlays = ReelOverlays.Create(options, clips);
        Assert.NotNull(overlays.Watermark);

        var result = await ReelComposer.RenderAsync(clips, options, overlays, OutPath("reel.mp4"));

        Assert.Equal(".mp4", Path.GetExtension(result));
        using var video = new VideoCapture(result);
        Assert.True(video.IsOpened());
        // The vertical 9:16 format renders at 720x1280.
        Assert.Equal((720, 1280), (video.FrameWidth, video.FrameHeight));
        // Title 2.4 s + end card 1.8 s, every play at normal speed with a 0.7 s spotlight hold,
        // and a slow-motion replay of up to 2 s of the play at 0.45x (at least 0.6 s of it).
        double seconds = video.FrameCount / video.Fps;
        // Example: two plays of 8 s each give 2.4 + 1.8 + 2 × 8.7 = 21.6 s. The lower bound adds 2
        // × 0.6 / 0.45 ≈ 2.67 s, which makes 24.27 s. The upper bound adds 2 × 2.0 / 0.45 + 0.2 ≈
        // 9.09 s, which makes 30.69 s.
        double fixedPart = 2.4 + 1.8 + clips.Sum(c => c.EndSeconds - c.StartSeconds + 0.7);
        Assert.InRange(seconds, fixedPart + clips.Count * 0.6 / 0.45, fixedPart + clips.Count * 2.0 / 0.45 + 0.2);
    }

    [Fact]
    public async Task MusicComesOutAsTheReelsAudioTrack()
    {
        var song = OutPath("tone.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(song)!);
        // Builds a 2 s 440 Hz tone with ffmpeg's lavfi sine source; with -v error a successful run
        // prints nothing, so empty combined output means success.
        Assert.Equal("", await RunAsync("ffmpeg", $"-y -v error -f lavfi -i sine=frequency=440:duration=2 \"{song}\""));
        var clips = await DemoReelClipsAsync(1);
        // Shortens the play to 1 s so the 2 s tone outlasts it.
        clips[0].EndSeconds = clips[0].StartSeconds + 1.0;
        var options = new ReelOptions { Format = ReelFormat.Square11, MusicPath = song };
        using var overlays = ReelOverlays.Create(options, clips);

        var result = await ReelComposer.RenderAsync(clips, options, overlays, OutPath("music.mp4"));

        var streams = await RunAsync("ffprobe", $"-v error -show_entries stream=codec_type,width,height -of csv=p=0 \"{result}\"");
        // With csv=p=0 ffprobe prints one line per stream; the square format gives a 960x960 video
        // line, and the audio line is expected to carry only its type.
        Assert.Equal(["video,960,960", "audio"], streams.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public async Task AReelWithNoPlaysIsRefused()
    {
        var options = new ReelOptions();
        // Overlays can be built for an empty clip list; the refusal is expected from RenderAsync.
        using var overlays = ReelOverlays.Create(options, []);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ReelComposer.RenderAsync([], options, overlays, OutPath("empty.mp4")));
        Assert.Equal("No plays to put in the reel.", error.Message);
    }

    /// <summary>
    /// Runs a command-line tool and returns its standard output followed by its standard error,
    /// after the process has exited.
    /// </summary>
    private static async Task<string> RunAsync(string tool, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return output;
    }
}
