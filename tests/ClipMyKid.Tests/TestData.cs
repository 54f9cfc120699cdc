using System.Runtime.CompilerServices;
using ClipMyKid.Models;
using ClipMyKid.Services;
using OpenCvSharp;

namespace ClipMyKid.Tests;

/// <summary>Shared test data: a private data folder, the demo video, and the demo kid.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ClipMyKidTests_" + Environment.ProcessId);

    /// <summary>Points the app's data folder and home (for the export folder) at a temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        // The folder must exist, or the runtime ignores the setting.
        var data = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
    }

    private static readonly Lazy<Task<string>> Demo = new(() =>
        SampleFootageGenerator.GenerateDemoBleacherVideoAsync(Path.Combine(Root, "sample")));

    public static Task<string> DemoVideoAsync() => Demo.Value;

    /// <summary>The demo kid as the main window sets it: Leo #12 in the royal blue kit.</summary>
    public static PlayerProfile DemoKid()
    {
        var bgr = new Scalar(210, 95, 25);
        using var patch = new Mat(4, 4, MatType.CV_8UC3, bgr);
        using var hsv = new Mat();
        Cv2.CvtColor(patch, hsv, ColorConversionCodes.BGR2HSV);
        return new PlayerProfile
        {
            PlayerName = "Leo",
            JerseyNumber = "12",
            JerseyColorBgr = bgr,
            JerseyColorHsv = Cv2.Mean(hsv),
            HasColorLock = true
        };
    }

    private static readonly Lazy<Task<List<DetectedClip>>> Plays = new(async () =>
    {
        var path = await DemoVideoAsync();
        var profile = DemoKid();
        using var engine = new BleacherVisionEngine();
        var telemetry = await engine.ScanVideoAsync(path, profile, null, CancellationToken.None);
        return engine.BuildClipsFromTelemetry(path, telemetry, profile, 30.0);
    });

    /// <summary>The demo video scanned once for the demo kid.</summary>
    public static Task<List<DetectedClip>> DemoPlaysAsync() => Plays.Value;
}
