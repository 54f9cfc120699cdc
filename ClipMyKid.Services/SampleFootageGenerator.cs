/*
 * Renders a 30-second synthetic sideline soccer clip frame by frame with OpenCV and writes it to a
 * video file, reusing an existing file unless regeneration is forced. For each of 720 frames the
 * loop computes a camera shake, paints the pitch with DrawSoccerPitchBackground, places eight
 * SimPlayer entries along time-based paths, sorts them by screen Y and draws each with
 * DrawAthleteSprite, then overlays the ball and a timestamp. The player numbered 12 follows
 * scripted runs in three time windows and carries the ball during them; at other times the ball
 * sits beside player 10.
 */
using OpenCvSharp;

namespace ClipMyKid.Services;

public static class SampleFootageGenerator
{
    /// <summary>
    /// Returns the path actually written, which ends in .avi when the MP4 writer could not be
    /// opened; progress runs from 0 to 100, reaching 100 on the last frame or at once when the
    /// cached file is reused.
    /// </summary>
    public static async Task<string> GenerateDemoBleacherVideoAsync(
        string outputDirectory,
        IProgress<double>? progress = null,
        bool forceRegenerate = false)
    {
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(outputDirectory, "SidelineDemo_Kid12_Game.mp4");

        // Return the file immediately if it already exists so it doesn't regenerate every time.
        if (!forceRegenerate && File.Exists(outputPath) && new FileInfo(outputPath).Length > 100000)
        {
            progress?.Report(100.0);
            return outputPath;
        }

        // Encoding runs on a thread-pool thread so the awaiting caller is not blocked; outputPath
        // is reassigned inside the lambda, and the returned value reflects that change.
        await Task.Run(() =>
        {
            // The 960x540 size and 24 fps here must match the Mat allocated below and the time = f
            // / 24.0 conversion in the loop.
            var fourcc = VideoWriter.FourCC('m', 'p', '4', 'v');
            using var writer = new VideoWriter(outputPath, fourcc, 24.0, new Size(960, 540), isColor: true);
            
            if (!writer.IsOpened())
            {
                // If the mp4v writer fails to open, the same writer is reopened as Motion-JPEG in
                // an .avi container.
                outputPath = Path.Combine(outputDirectory, "SidelineDemo_Kid12_Game.avi");
                writer.Open(outputPath, VideoWriter.FourCC('M', 'J', 'P', 'G'), 24.0, new Size(960, 540), isColor: true);
            }

            // Scalar values are in OpenCV's blue-green-red channel order.
            var homeTeamColor = new Scalar(210, 95, 25);
            var awayTeamColor = new Scalar(45, 45, 205);
            var homeShortsColor = new Scalar(238, 238, 238);
            var awayShortsColor = new Scalar(35, 35, 40);

            // Only the first entry is flagged as the target kid; the last constructor value
            // staggers each player's sway and leg animation so they do not move in step.
            var players = new List<SimPlayer>
            {
                new SimPlayer("12", homeTeamColor, homeShortsColor, true,  460, 290,  0.0),
                new SimPlayer("7",  homeTeamColor, homeShortsColor, false, 310, 220, 1.3),
                new SimPlayer("4",  homeTeamColor, homeShortsColor, false, 230, 360, 2.5),
                new SimPlayer("9",  homeTeamColor, homeShortsColor, false, 640, 240, 3.8),
                new SimPlayer("10", awayTeamColor, awayShortsColor, false, 520, 270, 0.7),
                new SimPlayer("5",  awayTeamColor, awayShortsColor, false, 690, 330, 2.1),
                new SimPlayer("8",  awayTeamColor, awayShortsColor, false, 390, 380, 4.2),
                new SimPlayer("23", awayTeamColor, awayShortsColor, false, 760, 260, 5.1)
            };

            // 720 frames at 24 fps gives 30 seconds of footage.
            int totalFrames = 720;
            // One Mat is reused for every frame; the background call repaints all of it before
            // anything else is drawn.
            using (Mat frame = new Mat(540, 960, MatType.CV_8UC3))
            {
                for (int f = 0; f < totalFrames; f++)
                {
                    double time = f / 24.0;
                    // The summed sine and cosine give a handheld wobble of about -7 to 7 px
                    // horizontally and -3 to 3 px vertically, truncated toward zero and added to
                    // every drawn position.
                    int shakeX = (int)(Math.Sin(time * 2.1) * 5.0 + Math.Cos(time * 5.3) * 2.0);
                    int shakeY = (int)(Math.Cos(time * 1.8) * 3.0);

                    DrawSoccerPitchBackground(frame, 960, 540, shakeX, shakeY, time);

                    // These windows must stay in sync with the three scripted branches below,
                    // because this flag decides who carries the ball.
                    bool kidPossession = (time is >= 3.5 and <= 9.0) || (time is >= 14.0 and <= 19.5) || (time is >= 23.0 and <= 28.0);
                    Point soccerBallCenter = new Point(480 + shakeX, 300 + shakeY);
                    var renderedPlayers = new List<(SimPlayer Player, Point Center, bool IsInActionZone, double SpriteScale)>();

                    foreach (var player in players)
                    {
                        double currentX, currentY;
                        bool isInActionZone = true;
                        double spriteScale = 1.0;

                        if (player.IsTargetKid)
                        {
                            if (time >= 3.5 && time <= 9.0)
                            {
                                // Phase maps each window onto 0..1; at frame 120, time = 5.0, so
                                // phase = 1.5 / 5.5 ≈ 0.273, giving currentX ≈ 378 and currentY ≈
                                // 315 + sin(1.71) * 35 ≈ 350 before shake.
                                double phase = (time - 3.5) / 5.5;
                                currentX = 280.0 + phase * 360.0;
                                currentY = 315.0 + Math.Sin(phase * Math.PI * 2.0) * 35.0;
                                spriteScale = 1.15;
                                // Clearing the flag for part of the run hides the jersey number,
                                // since DrawAthleteSprite prints it only when this is true.
                                isInActionZone = !(phase > 0.42 && phase < 0.62);
                            }
                            else if (time >= 14.0 && time <= 19.5)
                            {
                                double phase = (time - 14.0) / 5.5;
                                currentX = 650.0 - phase * 340.0;
                                currentY = 350.0 - Math.Sin(phase * Math.PI) * 50.0;
                                spriteScale = 1.22;
                                isInActionZone = !(phase > 0.50 && phase < 0.68);
                            }
                            else if (time >= 23.0 && time <= 28.0)
                            {
                                double phase = (time - 23.0) / 5.0;
                                currentX = 410.0 + phase * 370.0;
                                currentY = 295.0 + Math.Cos(phase * Math.PI * 1.5) * 42.0;
                                spriteScale = 1.18;
                                isInActionZone = true;
                            }
                            else
                            {
                                // Outside the three windows the kid idles far up-field at scale
                                // 0.52, below the 0.72 threshold, so no number is drawn.
                                currentX = 140.0 + Math.Sin(time * 0.6) * 45.0;
                                currentY = 135.0 + Math.Cos(time * 0.5) * 15.0;
                                spriteScale = 0.52;
                                isInActionZone = false;
                            }
                            
                            Point center = new Point((int)currentX + shakeX, (int)currentY + shakeY);
                            renderedPlayers.Add((player, center, isInActionZone, spriteScale));

                            if (kidPossession)
                            {
                                // The ball trails the kid by 4 to 32 px horizontally, oscillating
                                // with time, and sits lower as the sprite grows.
                                int dribbleOffset = (int)(Math.Sin(time * 11.0) * 14.0) + 18;
                                soccerBallCenter = new Point(center.X + dribbleOffset, center.Y + (int)(44.0 * spriteScale));
                            }
                        }
                        else
                        {
                            // Other players sway around their base point by up to 85 px
                            // horizontally and 45 px vertically.
                            currentX = player.BaseX + Math.Sin(time * 0.9 + player.PhaseOffset) * 85.0;
                            currentY = player.BaseY + Math.Cos(time * 0.7 + player.PhaseOffset) * 45.0;
                            // Scale grows with screen depth: currentY = 340 gives 0.85 + 0.5 *
                            // 0.35 = 1.025, so players lower in the frame are drawn larger.
                            spriteScale = 0.85 + ((currentY - 160.0) / 360.0) * 0.35;
                            
                            Point center = new Point((int)currentX + shakeX, (int)currentY + shakeY);
                            renderedPlayers.Add((player, center, true, spriteScale));

                            // Because both branches test kidPossession, exactly one of the kid or
                            // player 10 sets the ball position in each frame.
                            if (!kidPossession && player.Number == "10")
                            {
                                soccerBallCenter = new Point(center.X + 16, center.Y + 38);
                            }
                        }
                    }

                    // Drawing in ascending Y paints players higher on screen first, so those lower
                    // in the frame overlap the ones behind them.
                    renderedPlayers.Sort((a, b) => a.Center.Y.CompareTo(b.Center.Y));

                    foreach (var (player, center, isInActionZone, spriteScale) in renderedPlayers)
                    {
                        DrawAthleteSprite(frame, center, player.JerseyBgr, player.ShortsBgr, player.Number, isInActionZone, spriteScale, time + player.PhaseOffset);
                    }

                    // The ball is drawn after all players so it stays on top; the dark ellipse 5
                    // px below its center is its shadow.
                    Cv2.Ellipse(frame, new Point(soccerBallCenter.X, soccerBallCenter.Y + 5), new Size(8, 4), 0, 0, 360, new Scalar(25, 55, 25), -1);
                    Cv2.Circle(frame, soccerBallCenter, 7, new Scalar(248, 248, 248), -1, LineTypes.AntiAlias);
                    Cv2.Circle(frame, soccerBallCenter, 7, new Scalar(30, 30, 30), 1, LineTypes.AntiAlias);
                    // The 00.0 format renders time 5.0 as 00:05.0 in the overlay.
                    Cv2.PutText(frame, $"BLEACHER CAM 1080p  00:{time:00.0}", new Point(22, 32), HersheyFonts.HersheySimplex, 0.55, new Scalar(230, 240, 230), 1, LineTypes.AntiAlias);

                    writer.Write(frame);
                    // Reported after each written frame, so the final report is exactly 100.
                    progress?.Report(((f + 1) / (double)totalFrames) * 100.0);
                }
            }
        });

        return outputPath;
    }

    /// <summary>
    /// Paints a grey band above fieldTop and a green pitch below it with darker alternate stripes
    /// and markings; the pitch edge moves with shakeY, the stripes and markings with shakeX.
    /// </summary>
    private static void DrawSoccerPitchBackground(Mat frame, int width, int height, int shakeX, int shakeY, double t)
    {
        Cv2.Rectangle(frame, new Rect(0, 0, width, 110 + shakeY), new Scalar(52, 62, 58), -1);
        int fieldTop = 110 + shakeY;
        Cv2.Rectangle(frame, new Rect(0, fieldTop, width, height - fieldTop), new Scalar(54, 132, 62), -1);

        for (int s = 0; s < 8; s++)
        {
            // Odd indices 1, 3, 5 and 7 give 65 px stripes starting at x = 130, 390, 650 and 910
            // before shake.
            if (s % 2 != 0)
            {
                int sx = s * 130 + shakeX;
                Cv2.Rectangle(frame, new Rect(sx, fieldTop, 65, height - fieldTop), new Scalar(48, 122, 55), -1);
            }
        }

        var lineColor = new Scalar(215, 232, 215);
        Cv2.Line(frame, 0, fieldTop + 18, width, fieldTop + 18, lineColor, 2, LineTypes.AntiAlias);
        // The halfway line runs from the top touchline to the frame bottom, ending 40 px left of
        // where it starts.
        Cv2.Line(frame, width / 2 + shakeX, fieldTop + 18, width / 2 - 40 + shakeX, height, lineColor, 2, LineTypes.AntiAlias);
        Cv2.Ellipse(frame, new Point(width / 2 - 15 + shakeX, 310 + shakeY), new Size(140, 52), 0, 0, 360, lineColor, 2, LineTypes.AntiAlias);
    }

    /// <summary>
    /// Draws a player as layered primitives (shadow, legs, shorts, outlined torso, head, hair) in
    /// that order so later parts cover earlier ones; every size follows scale but is clamped to a
    /// minimum.
    /// </summary>
    private static void DrawAthleteSprite(Mat frame, Point center, Scalar jerseyBgr, Scalar shortsBgr, string jerseyNumber, bool showNumber, double scale, double animPhase)
    {
        // At scale 0.52 this gives a torso of 18x22, shorts 9 high and head radius 5; the Math.Max
        // floors take over only at smaller scales.
        int torsoWidth = Math.Max(14, (int)(36 * scale));
        int torsoHeight = Math.Max(18, (int)(44 * scale));
        int shortsHeight = Math.Max(8, (int)(18 * scale));
        int headRadius = Math.Max(5, (int)(10 * scale));

        Cv2.Ellipse(frame, new Point(center.X, center.Y + torsoHeight / 2 + shortsHeight + 14), new Size(torsoWidth / 2 + 4, 6), 0, 0, 360, new Scalar(30, 75, 34), -1);

        // The legs swing in opposite directions by up to 7 * scale px, driven by animPhase so each
        // player strides out of step.
        int legAnim = (int)(Math.Sin(animPhase * 9.0) * 7.0 * scale);
        Point hipLeft = new Point(center.X - torsoWidth / 4, center.Y + torsoHeight / 2 + shortsHeight);
        Point hipRight = new Point(center.X + torsoWidth / 4, center.Y + torsoHeight / 2 + shortsHeight);
        
        Cv2.Line(frame, hipLeft, new Point(hipLeft.X - legAnim, hipLeft.Y + (int)(16 * scale)), new Scalar(185, 205, 230), Math.Max(2, (int)(4 * scale)));
        Cv2.Line(frame, hipRight, new Point(hipRight.X + legAnim, hipRight.Y + (int)(16 * scale)), new Scalar(185, 205, 230), Math.Max(2, (int)(4 * scale)));

        // The shorts start 2 px above the torso's bottom edge so the torso, drawn next, overlaps
        // them with no gap.
        var shortsRect = new Rect(center.X - torsoWidth / 2, center.Y + torsoHeight / 2 - 2, torsoWidth, shortsHeight);
        Cv2.Rectangle(frame, shortsRect, shortsBgr, -1);

        var bodyRect = new Rect(center.X - torsoWidth / 2, center.Y - torsoHeight / 2, torsoWidth, torsoHeight);
        Cv2.Rectangle(frame, bodyRect, jerseyBgr, -1);
        Cv2.Rectangle(frame, bodyRect, new Scalar(25, 25, 25), 1);

        var headCenter = new Point(center.X, center.Y - torsoHeight / 2 - headRadius + 1);
        Cv2.Circle(frame, headCenter, headRadius, new Scalar(175, 200, 235), -1, LineTypes.AntiAlias);
        // Angles 180 to 360 draw the upper half of the ellipse, forming hair on top of the head.
        Cv2.Ellipse(frame, new Point(headCenter.X, headCenter.Y - 2), new Size(headRadius, headRadius / 2 + 2), 0, 180, 360, new Scalar(35, 50, 70), -1);

        // The number is printed only when the caller marks the player as in the action zone and
        // the sprite scale is at least 0.72.
        if (showNumber && scale >= 0.72)
        {
            double fontSize = 0.58 * scale;
            int fontThickness = scale >= 1.0 ? 2 : 1;
            var numberSize = Cv2.GetTextSize(jerseyNumber, HersheyFonts.HersheySimplex, fontSize, fontThickness, out _);
            // The text is centered on the torso: x is shifted by half the measured width, and the
            // baseline sits half the text height below center.
            int textX = center.X - numberSize.Width / 2;
            int textY = center.Y + numberSize.Height / 2 - 2;
            Cv2.PutText(frame, jerseyNumber, new Point(textX, textY), HersheyFonts.HersheySimplex, fontSize, new Scalar(250, 250, 250), fontThickness, LineTypes.AntiAlias);
        }
    }

    /// <summary>
    /// BaseX and BaseY anchor a non-target player's sway, and PhaseOffset shifts both its path and
    /// its leg animation.
    /// </summary>
    private record SimPlayer(string Number, Scalar JerseyBgr, Scalar ShortsBgr, bool IsTargetKid, double BaseX, double BaseY, double PhaseOffset);
}
