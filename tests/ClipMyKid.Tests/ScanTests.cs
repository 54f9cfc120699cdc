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
}
