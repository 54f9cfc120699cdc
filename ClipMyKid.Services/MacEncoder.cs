namespace ClipMyKid.Services;

/// <summary>
/// The macOS built-in command-line encoder (avconvert), used for the final encode when ffmpeg is
/// missing. It cannot mix in a music bed, so music needs ffmpeg.
/// </summary>
public static class MacEncoder
{
    private const string AvconvertPath = "/usr/bin/avconvert";

    /// <summary>The encoder's path on macOS when it exists; null elsewhere.</summary>
    public static string? Path =>
        OperatingSystem.IsMacOS() && File.Exists(AvconvertPath) ? AvconvertPath : null;

    /// <summary>The music picker only works when ffmpeg can do the final encode.</summary>
    public static bool CanAddMusic => VideoClipExporter.IsFfmpegAvailable();

    /// <summary>
    /// Re-encodes the raw render to an MP4 with the given avconvert preset (highest quality when
    /// null). A music path is not used: avconvert has no way to add an audio track.
    /// </summary>
    public static Task EncodeAsync(string rawPath, string outputPath, string? musicPath, string? preset)
    {
        var encoder = Path ?? throw new InvalidOperationException("The macOS encoder is not available here.");
        var args = $"--source \"{rawPath}\" --preset {preset ?? "PresetHighestQuality"} --output \"{outputPath}\" --replace";
        return VideoClipExporter.RunToolAsync(encoder, args, "avconvert");
    }
}
