using ClipMyKid.Models;
using ClipMyKid.Services;

namespace ClipMyKid.Tests;

public class ScanTests
{
    [Fact]
    public async Task DemoScanFindsTheKidsThreeBallPossessions()
    {
        var plays = await TestData.DemoPlaysAsync();

        // The demo kid has the ball at 3.5–9 s, 14–19.5 s and 23–28 s; each play covers one
        // window, padded by the 1.5 s pre-roll and 2 s post-roll, and peaks inside it.
        (double Start, double End)[] windows = [(3.5, 9.0), (14.0, 19.5), (23.0, 28.0)];
        Assert.Equal(windows.Length, plays.Count);
        for (int i = 0; i < windows.Length; i++)
        {
            var (start, end) = windows[i];
            var play = plays[i];
            Assert.InRange(play.StartSeconds, start - 2.5, start);
            Assert.InRange(play.EndSeconds, end, end + 3.0);
            Assert.InRange(play.PeakTimestampSeconds, start, end);
            Assert.True(play.HasOcrConfirmation, $"play {i + 1} should be confirmed by the jersey number");
            Assert.NotNull(play.ThumbnailJpeg);
            Assert.NotEmpty(play.Track);
            Assert.True(play.IsSelectedForExport);
        }
    }

    [Fact]
    public void PlaysAreMergedPaddedSplitAndFilteredBySensitivity()
    {
        // Confident frames at 2–4 s and 5–6 s (1 s apart: one play, peak at 5.5 s, number read)
        // and at 9–10 s (3 s later: a play of its own).
        var telemetry = Enumerable.Range(0, 81).Select(i => i * 0.25).Select(t => new FrameTelemetry
        {
            FrameIndex = (int)(t * 24), TimestampSeconds = t,
            CombinedConfidence = t == 5.5 ? 0.95 : (t is >= 2 and <= 4 or >= 5 and <= 6 or >= 9 and <= 10) ? 0.9 : 0.0,
            OcrConfidence = t is >= 2 and <= 4 ? 0.7 : 0.0
        }).ToList();
        var profile = TestData.DemoKid();
        using var engine = new BleacherVisionEngine();

        var plays = engine.BuildClipsFromTelemetry(null, telemetry, profile, 20.0);

        // Padded by 1.5 s before and 2 s after; where the padding would overlap, the plays meet
        // halfway between them (7.5 s).
        Assert.Equal([(0.5, 7.5, 5.5, true), (7.5, 12.0, 9.0, false)],
            plays.Select(p => (p.StartSeconds, p.EndSeconds, p.PeakTimestampSeconds, p.HasOcrConfirmation)));
        Assert.Equal(["#12 Jersey OCR Lock", "Visual + Kit Track"], plays.Select(p => p.TriggerSummary));

        profile.SensitivityThreshold = 0.95;
        Assert.Empty(engine.BuildClipsFromTelemetry(null, telemetry, profile, 20.0));
    }
}
