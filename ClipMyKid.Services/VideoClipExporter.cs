using System.Diagnostics;

namespace ClipMyKid.Services;

/// <summary>Runs the ffmpeg command-line tool found on PATH for the reel's final encode.</summary>
public static class VideoClipExporter
{
    /// <summary>True when a file named ffmpeg is in one of the PATH folders.</summary>
    public static bool IsFfmpegAvailable() => FindOnPath("ffmpeg") is not null;

    /// <summary>Runs ffmpeg with these arguments; throws with the end of its error output when it fails.</summary>
    public static Task RunFfmpegAsync(string arguments) =>
        RunToolAsync(FindOnPath("ffmpeg") ?? "ffmpeg", arguments, "ffmpeg");

    internal static async Task RunToolAsync(string fileName, string arguments, string toolName)
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(info)
            ?? throw new InvalidOperationException($"Could not start {toolName}.");
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var error = await stderr;
        await stdout;
        if (process.ExitCode != 0)
        {
            var tail = error.Length > 800 ? error[^800..] : error;
            throw new InvalidOperationException($"{toolName} failed (exit {process.ExitCode}): {tail.Trim()}");
        }
    }

    private static string? FindOnPath(string name)
    {
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
        {
            if (dir.Length == 0) continue;
            var candidate = System.IO.Path.Combine(dir, exe);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
